/*
 * Draws one frozen portal's opening into a viewer's camera, using one of two paths. In the direct
 * path a hidden camera renders the snapshot from the viewer's eye, mapped through the portal, into
 * an image texture. A spiral aperture mesh is then drawn with that image by a command buffer
 * attached before transparent geometry. In the reconstruction path, used when `Reconstruct` is set
 * and the snapshot holds an image capture, the capture's textures and up to two eye captures are
 * bound into a property block. The spiral is then drawn with reconstruction materials, which can
 * also write depth, motion vectors and a virtual distance target. `RequestRefresh` scores how
 * urgently a re-render is wanted, and `Render` detaches last frame's commands before rebuilding
 * them. Static fields hold global switches, per-frame counters and a motion history shared by
 * every view.
 */
using UnityEngine;
using UnityEngine.Rendering;
using PostProcessing = UnityEngine.PostProcessing;

namespace PortalPreview
{
    // Everything drawn to one portal's opening: the camera looking out of it, the
    // image target that camera fills, the aperture mesh the opening is drawn with,
    // and the viewer's camera the opening is drawn into.
    internal sealed class PortalView : System.IDisposable
    {
        /// <summary>
        /// Kept disabled, so it draws only when `snapshot.Render` drives it by hand; hidden and not
        /// saved with the scene.
        /// </summary>
        private readonly Camera _camera;
        /// <summary>
        /// Target of the direct path. Its width follows the shape's aspect ratio, and it is
        /// released while the reconstruction path is in use.
        /// </summary>
        private RenderTexture _image;
        /// <summary>
        /// Requested image height. `Resize` only records it; `EnsureImage` reallocates on the next
        /// direct render.
        /// </summary>
        private int _height;
        private readonly Material _material;
        private readonly Material _featherMaterial;
        /// <summary>
        /// One spiral per side of the portal: slot 0 for the shape itself, slot 1 for a different
        /// shape returned when it is seen from behind. Keeping both avoids rebuilding meshes when
        /// the viewer crosses the plane.
        /// </summary>
        private readonly PortalSpiral[] _spirals = new PortalSpiral[2];
        private PortalSpiral _spiral;
        private PortalShape _shape = PortalShape.Wood;
        /// <summary>
        /// Default only; every `Render` call overwrites it from `PortalGlow.EdgeColor` before it
        /// reaches the property block.
        /// </summary>
        private Color _glowColor = new Color(1f, 0.42f, 0.12f, 1f);
        /// <summary>
        /// Camera that currently holds `_draw`, and possibly `_restoreDepth`, so `Detach` can
        /// remove them from the same camera.
        /// </summary>
        private Camera _viewer;
        /// <summary>
        /// Snapshot that `_image` and `HasImage` belong to; a different snapshot makes the image
        /// stale.
        /// </summary>
        private PortalSnapshot _imageSnapshot;
        /// <summary>
        /// The render-cost fields below accumulate over a five-second window in `RecordSceneRender`
        /// and are then logged and zeroed.
        /// </summary>
        private float _nextSlowLogAt;
        private float _renderStatsAt;
        private double _renderStatsTotalMs;
        private double _renderStatsMaxMs;
        private double _renderStatsSubmitMs;
        private long _renderStatsDraws;
        private int _renderStatsCount;
        /// <summary>
        /// Both buffers are cleared by `Detach` and refilled on every `Render`, so they only hold
        /// this frame's commands.
        /// </summary>
        private readonly CommandBuffer _draw = new CommandBuffer { name = "Frozen portal aperture" };
        private readonly CommandBuffer _restoreDepth = new CommandBuffer { name = "Frozen portal opening depth" };
        /// <summary>
        /// Event that `_draw` was added at; it differs from `BeforeForwardAlpha` only when another
        /// fog owner is on screen, and `Detach` must remove from the matching event.
        /// </summary>
        private CameraEvent _drawEvent = CameraEvent.BeforeForwardAlpha;
        /// <summary>
        /// Eye position and lighting version of the last direct render; the image is re-rendered
        /// when either differs by more than a tiny amount.
        /// </summary>
        private Vector3 _renderedEye;
        private int _renderedLighting;
        private bool _hdr;
        /// <summary>
        /// Filled by `RequestRefresh` with whether a refresh is wanted, its priority and the frame
        /// number.
        /// </summary>
        internal readonly PortalRefreshScheduler.Request RefreshRequest = new();
        /// <summary>
        /// Opening progress passed to the spiral. In the reconstruction path, 0 draws no mesh, and
        /// values between 0 and 1 also draw the feathered edge.
        /// </summary>
        internal float Progress;
        internal bool Active;
        internal float LastRequestedAt;
        internal int Resolution => _height;
        internal int SceneRenderCount { get; private set; }
        internal bool HasImage { get; private set; }
        /// <summary>
        /// Outranks every request that does not have this term: those reach at most 2 + 1 + 0.5 =
        /// 3.5, while a changed image starts at 4.
        /// </summary>
        internal const float MissingImagePriority = 4f;
        private readonly MaterialPropertyBlock _reconstructProperties = new();
        private PortalSmoke _smoke;
        /// <summary>
        /// When `MainViewOnly` is set, views with this false are not allowed to take eye captures.
        /// </summary>
        internal bool MainView = true;
        internal static bool Reconstruct;
        internal static bool ShaderSpiral = true;
        /// <summary>
        /// Scratch buffer for four camera-space corners of three floats each, filled completely
        /// before every `ScreenScore` call to avoid allocating.
        /// </summary>
        private static readonly float[] Corners = new float[12];
        /// <summary>
        /// Sign pairs for the corner offsets, in the order bottom-left, bottom-right, top-right,
        /// top-left.
        /// </summary>
        private static readonly float[] CornerSigns = { -1f, -1f, 1f, -1f, 1f, 1f, -1f, 1f };
        /// <summary>
        /// Cache of reconstruction material variants, indexed by feather (bit 1) and weather (bit
        /// 2).
        /// </summary>
        private static readonly Material[] ReconstructionMaterials = new Material[4];
        private static readonly int EntryToCaptureId = Shader.PropertyToID("_PortalEntryToCapture");
        private static readonly int SpiralId = Shader.PropertyToID("_PortalSpiral");
        private static readonly int PlaneId = Shader.PropertyToID("_PortalPlane");
        private static readonly int WidenEyeId = Shader.PropertyToID("_PortalWidenEye");
        private static readonly int WidenPreviousId = Shader.PropertyToID("_PortalWidenPrevious");
        private static readonly int EntryPlaneId = Shader.PropertyToID("_PortalEntryPlane");
        private static readonly int FogId = Shader.PropertyToID("_PortalFog");
        private static readonly int ParamsId = Shader.PropertyToID("_PortalParams");
        private static readonly int ColorId = Shader.PropertyToID("_PortalColor");
        private static readonly int DistanceId = Shader.PropertyToID("_PortalDistance");
        private static readonly int FarId = Shader.PropertyToID("_PortalFar");
        private static readonly int FogColorId = Shader.PropertyToID("_PortalFogColor");
        private bool _drawWeather;
        internal const float DefaultEyeRecaptureDistance = 0.3f;
        /// <summary>
        /// Passed with `Quality` to `PreviewQualityPolicy.Spacing` to get the distance between eye
        /// captures.
        /// </summary>
        internal static float EyeRecaptureDistance = DefaultEyeRecaptureDistance;
        internal const float EyeSupersampling = 2f;
        internal static float FieldOfView = 1f;
        internal const int MaxResolution = 2048;
        internal static PreviewQuality Quality = PreviewQuality.High;
        internal static bool MainViewOnly = true;
        /// <summary>
        /// Reach threshold: it sets the priority step in `RequestRefresh`, scales the reach term,
        /// and bounds when a capture shared from another view is reused.
        /// </summary>
        internal static float EyeCaptureReach = 0.5f;
        /// <summary>
        /// Upper limit for both dimensions of eye-capture textures, and the value reported with
        /// timed captures.
        /// </summary>
        internal static int EyeCaptureLimit = 2048;
        internal int EyeCaptureCount { get; private set; }
        /// <summary>
        /// Index into `_eyes` of the capture taken most recently.
        /// </summary>
        private int _newest;
        /// <summary>
        /// This and the following ID tables have two entries each, matched by index to the two
        /// `_eyes` slots in `SetEyeProperties`.
        /// </summary>
        private static readonly int[] EyeColorIds = new[]
        {
            Shader.PropertyToID("_PortalEyeColor"),
            Shader.PropertyToID("_PortalEye2Color")
        };
        private static readonly int[] EyeDistanceIds = new[]
        {
            Shader.PropertyToID("_PortalEyeDistance"),
            Shader.PropertyToID("_PortalEye2Distance")
        };
        private static readonly int[] EyeFromCaptureIds = new[]
        {
            Shader.PropertyToID("_PortalEyeFromCapture"),
            Shader.PropertyToID("_PortalEye2FromCapture")
        };
        private static readonly int[] EyeFrustumIds = new[]
        {
            Shader.PropertyToID("_PortalEyeFrustum"),
            Shader.PropertyToID("_PortalEye2Frustum")
        };
        private static readonly int[] EyeParamsIds = new[]
        {
            Shader.PropertyToID("_PortalEyeParams"),
            Shader.PropertyToID("_PortalEye2Params")
        };
        private static readonly int[] EyeTexelIds = new[]
        {
            Shader.PropertyToID("_PortalEyeTexel"),
            Shader.PropertyToID("_PortalEye2Texel")
        };
        internal static bool EyePrediction = true;
        /// <summary>
        /// Created on the first eye capture and destroyed in `Dispose`.
        /// </summary>
        private Material _eyeDepthMaterial;
        /// <summary>
        /// Minimum travel before a new motion direction is recorded, and also the minimum depth
        /// behind the exit plane at which the eye may be captured.
        /// </summary>
        private const float MotionStep = 0.05f;
        /// <summary>
        /// Motion tracking state; `_motionAt` below zero means no anchor has been set yet.
        /// </summary>
        private Vector3 _motionAnchor;
        private Vector3 _motionDirection;
        private float _motionAt = -1f;
        private PortalSnapshot _motionSnapshot;
        internal static bool TightEyeFrustum = true;
        /// <summary>
        /// A motion direction older than half a second is treated as no motion.
        /// </summary>
        private const float MotionMemory = 0.5f;
        internal static bool TimeCaptures;
        /// <summary>
        /// Last measured GPU time of one eye capture, in milliseconds; NaN until a capture has been
        /// timed.
        /// </summary>
        internal static float TimedCaptureMs = float.NaN;
        internal static int TimedCaptureLimit;
        private static float _lastTimedAt = float.NegativeInfinity;
        /// <summary>
        /// A 1x1 texture array created on first use and bound in place of reflection textures when
        /// no capture is given.
        /// </summary>
        private static Texture2DArray _noReflection;
        private static readonly int ReflectColorId = Shader.PropertyToID("_PortalReflectColor");
        private static readonly int ReflectDistanceId = Shader.PropertyToID("_PortalReflectDistance");
        private static readonly int ReflectFarId = Shader.PropertyToID("_PortalReflectFar");
        private static readonly int ReflectOriginId = Shader.PropertyToID("_PortalReflectOrigin");
        private static readonly int ReflectLimitId = Shader.PropertyToID("_PortalReflectLimit");
        private static readonly int EdgeId = Shader.PropertyToID("_PortalEdge");
        private static readonly int GlowColorId = Shader.PropertyToID("_PortalGlowColor");
        /// <summary>
        /// When set, replaces `Time.time` in the edge vector, which fixes the edge animation at one
        /// moment.
        /// </summary>
        internal static float? EdgeTimeOverride;
        /// <summary>
        /// Which view took an eye capture, and on which frame; another view with nearby captures
        /// skips its own capture that frame.
        /// </summary>
        private static PortalView _eyeCaptureView;
        private static int _eyeCaptureFrame = -1;
        internal static bool WriteVirtualBuffers = true;
        /// <summary>
        /// Running counters and tick totals for diagnostics; nothing in this class resets them.
        /// </summary>
        internal static int EyeTextureAllocations;
        internal static bool StableEyeTextures = true;
        internal static int FrameCaptures;
        internal static int FrameAllocations;
        internal static long FrameCaptureTicks;
        internal static long FrameAllocationTicks;
        internal static bool SurfaceContinuity = true;
        /// <summary>
        /// Filled by `RecordEyeCoverage`: the largest eye-to-capture distance that stayed within
        /// reach, and how often the eye was beyond reach.
        /// </summary>
        internal static float EyeCoverageMax;
        internal static int EyeBeyondReach;
        internal static bool DepthOfShownSurface;
        /// <summary>
        /// Two eye-capture slots. With `EyePrediction` one slot can hold a capture taken ahead of
        /// the eye.
        /// </summary>
        private readonly EyeCapture[] _eyes = { new EyeCapture(), new EyeCapture() };
        /// <summary>
        /// Attached to the hidden camera only for the length of one eye capture; it turns the
        /// camera's depth into the sample's distance texture.
        /// </summary>
        private readonly CommandBuffer _eyeDepth = new CommandBuffer { name = "Frozen portal eye capture distance" };
        private static readonly int[] EyeOriginIds = new[]
        {
            Shader.PropertyToID("_PortalEyeOrigin"),
            Shader.PropertyToID("_PortalEye2Origin")
        };
        private static readonly int VirtualDistanceId = Shader.PropertyToID("_PortalVirtualDistance");
        private static readonly int MotionCurrentId = Shader.PropertyToID("_PortalMotionCurrent");
        private static readonly int DepthOfSurfaceId = Shader.PropertyToID("_PortalDepthOfSurface");
        private static readonly int MotionPreviousId = Shader.PropertyToID("_PortalMotionPrevious");
        internal static Matrix4x4? MotionPreviousOverride;
        /// <summary>
        /// Multiple-target binding for the reconstruction colour pass: the camera target plus the
        /// temporary virtual distance target.
        /// </summary>
        private static readonly RenderTargetIdentifier[] ColorAndDistance =
        {
            BuiltinRenderTextureType.CameraTarget,
            new RenderTargetIdentifier(VirtualDistanceId)
        };
        /// <summary>
        /// Motion history shared by all views, rotated at most once per viewer per frame in
        /// `MotionMatrices`.
        /// </summary>
        private static Camera _motionCamera;
        private static int _motionFrame = -1;
        private static int _projectionFrame = -1;
        private static Matrix4x4 _motionCurrent;
        private static Matrix4x4 _motionPrevious;
        private static Vector3 _motionCurrentEye;
        private static Vector3 _motionPreviousEye;
        private static Camera _projectionCamera;
        private static Matrix4x4 _baseProjection;

        /// <summary>
        /// Sets up the hidden camera and materials only; the image is created later by
        /// `EnsureImage` on the first direct render.
        /// </summary>
        internal PortalView(int height)
        {
            _height = height;
            var cameraObject = new GameObject("Frozen portal camera") { hideFlags = HideFlags.HideAndDontSave };
            _camera = cameraObject.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.Skybox;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            // Asks the hidden camera for a depth texture alongside its colour.
            _camera.depthTextureMode = DepthTextureMode.Depth;
            // `_image` is still null here; `EnsureImage` assigns the texture to both materials
            // once it exists.
            _material = PortalProjection.SurfaceMaterial(_image);
            _featherMaterial = PortalProjection.FeatherMaterial(_image);
            // Slot 0 starts with the default wood shape; `Render` swaps it when the portal's shape
            // differs.
            _spiral = _spirals[0] = new PortalSpiral(_shape);
        }

        /// <summary>
        /// Places both portals' centres on their planes, turns both frames a half turn when the
        /// viewer is behind the entry, and maps the widened viewer position through entry to exit.
        /// It also refreshes `_shape` from the portal, so later sizing uses the current shape.
        /// </summary>
        private void MapView(Camera viewer, Transform portal, PortalSnapshot snapshot, out Vector3 entry, out Quaternion entryRotation, out Vector3 exit, out Quaternion exitRotation, out Vector3 eye)
        {
            _shape = PortalShape.For(portal) ?? PortalShape.Wood;
            bool behind = SeenFromBehind(viewer, portal);
            entryRotation = behind ? portal.rotation * PortalProjection.HalfTurn : portal.rotation;
            exitRotation = behind ? snapshot.Rotation * PortalProjection.HalfTurn : snapshot.Rotation;
            entry = portal.position + portal.rotation * new Vector3(0f, _shape.CenterHeight, _shape.Plane(behind));
            exit = snapshot.Position + snapshot.Rotation * new Vector3(0f, _shape.CenterHeight, snapshot.Shape.Plane(behind));
            // The eye is widened by `FieldOfView` before it is mapped, so the hidden camera sees
            // from the widened position.
            Vector3 source = PortalProjection.WidenEye(viewer.transform.position, entry, FieldOfView);
            eye = PortalProjection.MapEye(source, entry, entryRotation, exit, exitRotation);
        }

        internal void RequestRefresh(Camera viewer, Transform portal, PortalSnapshot snapshot, bool eligible)
        {
            if (!eligible)
            {
                // Ineligible views always withdraw their request for this frame.
                RefreshRequest.Update(false, 0f, Time.frameCount);
                return;
            }
            MapView(viewer, portal, snapshot, out var entry, out _, out var exit, out var exitRotation, out var eye);
            // The image counts as changed when none exists or it was rendered from another
            // snapshot.
            var changed = !HasImage || _imageSnapshot != snapshot;
            float reach = 0f;
            bool recapture = false;
            // Converts the eye into the exit's local frame; unless it lies at least `MotionStep`
            // behind the exit plane (negative local z), no recapture is requested.
            if (eligible && -(Quaternion.Inverse(exitRotation) * (eye - exit)).z >= MotionStep)
            {
                if (Reconstruct)
                {
                    // Without an image capture, reach stays 0 and nothing is recaptured. Otherwise
                    // `NeedsEyeCapture` decides, and its `nearest` is `float.MaxValue` only when
                    // no valid eye capture exists.
                    if (snapshot.ImageCapture != null)
                        recapture = NeedsEyeCapture(snapshot, eye, exitRotation, out _, out _, out reach);
                    // In reconstruction mode, "changed" means no eye capture is available at all,
                    // not that the snapshot differs.
                    changed = reach == float.MaxValue;
                }
                else
                {
                    // A squared distance of 1e-6 is an eye movement of 1 mm; any larger move, or a
                    // new lighting version, asks for a re-render.
                    recapture = changed || (eye - _renderedEye).sqrMagnitude >= 1e-6f
                        || _renderedLighting != snapshot.LightingVersion;
                }
            }
            if (!recapture)
            {
                RefreshRequest.Update(false, 0f, Time.frameCount);
                return;
            }
            // Portal height on screen as a fraction of the viewport, from 0 to 1, added to the
            // priority so larger openings refresh first.
            float coverage = ScreenCoverage(viewer, entry, portal.up, _shape.Height);
            // Example with `EyeCaptureReach` 0.5, unchanged image, reach 0.8 and coverage 0.3: 2 +
            // 0.3 + clamp01(1.6) × 0.5 = 2.8. With no eye capture the reach is `MaxValue`, so a
            // changed view scores 4 + coverage + 0.5.
            float priority = (changed
                ? MissingImagePriority
                : (reach > EyeCaptureReach ? 2f : 0f))
                    + coverage + Mathf.Clamp01(reach / Mathf.Max(EyeCaptureReach, 0.01f)) * 0.5f;
            RefreshRequest.Update(recapture, priority, Time.frameCount);
        }

        private static float ScreenCoverage(Camera viewer, Vector3 centre, Vector3 up, float height)
        {
            // Bottom and top of the portal's centre line, as viewport points whose z is the depth
            // in front of the camera.
            Vector3 bottom = viewer.WorldToViewportPoint(centre - up * height * 0.5f);
            Vector3 top = viewer.WorldToViewportPoint(centre + up * height * 0.5f);
            // If either end is at or behind the camera, the portal is scored as filling the
            // screen. Otherwise the result is the vertical span: for example, a bottom at y 0.3
            // and a top at 0.7 give 0.4.
            return bottom.z <= 0f || top.z <= 0f ? 1f : Mathf.Clamp01(Mathf.Abs(top.y - bottom.y));
        }

        internal static float ScreenScore(Camera viewer, Transform portal)
        {
            // Builds the four outline corners in camera space and lets the quality policy score
            // them against the viewer's frustum.
            var shape = PortalShape.For(portal) ?? PortalShape.Wood;
            var centre = portal.position + portal.up * shape.CenterHeight;
            var right = portal.right * (shape.Width * 0.5f);
            var up = portal.up * (shape.Height * 0.5f);
            var worldToCamera = viewer.worldToCameraMatrix;
            int count = 0;
            for (int i = 0; i < 4; i++)
            {
                // Corner i is centre + right × sign x + up × sign y, with half extents already
                // folded into `right` and `up`.
                Vector3 p = worldToCamera.MultiplyPoint3x4(centre + right * CornerSigns[i * 2] + up * CornerSigns[i * 2 + 1]);
                Corners[count++] = p.x;
                Corners[count++] = p.y;
                // Camera space looks down negative z, so the depth is negated to make points in
                // front positive.
                Corners[count++] = -p.z;
            }
            return PreviewQualityPolicy.ScreenScore(
                Corners,
                Mathf.Tan(viewer.fieldOfView * 0.5f * Mathf.Deg2Rad),
                viewer.aspect,
                viewer.nearClipPlane);
        }

        // Image height matched to the portal's height on screen, in steps of 128 pixels.
        // Small changes keep the current height so the image is not reallocated constantly.
        internal static int ScreenMatchedHeight(Camera viewer, Transform portal, int maximum, int current)
        {
            // Without a usable viewer or portal, the largest allowed height is used.
            if (viewer == null || portal == null || viewer.pixelHeight <= 0) return maximum;
            var bottom = viewer.WorldToScreenPoint(portal.position);
            var shape = PortalShape.For(portal) ?? PortalShape.Wood;
            // Measures from the portal's base to base + height along its up axis, so the vertical
            // span covers the whole shape.
            var top = viewer.WorldToScreenPoint(portal.position + portal.up * shape.Height);
            // An end within 0.1 of the camera plane, or behind it, gives no reliable projection,
            // so the maximum is used.
            if (bottom.z <= 0.1f || top.z <= 0.1f) return maximum;

            // Adds 10%, then rounds up to a multiple of 128 within 128 to `maximum`. For example,
            // a span of 300 px gives 330, and ceil(2.58) × 128 = 384.
            int desired = Mathf.Clamp(
                Mathf.CeilToInt(Mathf.Abs(top.y - bottom.y) * 1.1f / 128f) * 128,
                128,
                maximum);
            // Hysteresis applies only when the current height lies within the allowed range;
            // otherwise the new height is used directly.
            if (current > 0 && current <= maximum)
            {
                // Grows only by at least 256 and shrinks only by at least 384. For example, at 512
                // a desired 640 keeps 512, while a desired 768 switches.
                if (desired > current && desired - current < 256) return current;
                if (desired < current && current - desired < 384) return current;
            }
            return desired;
        }

        private static RenderTexture CreateImage(int height, bool hdr, PortalShape shape)
        {
            // Width follows the shape's aspect ratio: a height of 512 for a shape 1 wide and 2
            // high gives 256. It has a 24-bit depth buffer, and uses half floats when HDR is on.
            var image = new RenderTexture(
                Mathf.RoundToInt(height * shape.Width / shape.Height), height, 24,
                hdr ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32)
            { name = "Frozen portal view", hideFlags = HideFlags.HideAndDontSave };
            image.Create();
            return image;
        }

        internal void Resize(int height) => _height = height;

        private void EnsureImage(bool hdr)
        {
            // An existing image is reused only if height, HDR flag and aspect-derived width all
            // still match; a change of shape or aspect reallocates it.
            if (_image != null && _image.height == _height && hdr == _hdr
                && _image.width == Mathf.RoundToInt(_height * _shape.Width / _shape.Height))
                return;
            ReleaseImage();
            _image = CreateImage(_height, hdr, _shape);
            _hdr = hdr;
            // The camera target and both materials are rebound to the new texture, since the old
            // one is destroyed by `ReleaseImage`.
            _camera.allowHDR = hdr;
            _camera.targetTexture = _image;
            _material.mainTexture = _image;
            _featherMaterial.mainTexture = _image;
        }

        private void ReleaseImage()
        {
            // Unbinds the texture from the camera and materials before releasing it, so nothing
            // keeps using a destroyed texture.
            if (_image != null)
            {
                _camera.targetTexture = null;
                _material.mainTexture = null;
                _featherMaterial.mainTexture = null;
                _image.Release();
                Object.Destroy(_image);
                _image = null;
            }
            // Runs even when no image exists, so calling this always clears the image state.
            HasImage = false;
            _imageSnapshot = null;
        }

        // Remove this portal's draw commands from the viewer's camera.
        internal void Detach()
        {
            // Removes from the event recorded at attach time. `_restoreDepth` is only ever added
            // at `BeforeForwardAlpha`.
            if (_viewer != null)
            {
                _viewer.RemoveCommandBuffer(_drawEvent, _draw);
                _viewer.RemoveCommandBuffer(CameraEvent.BeforeForwardAlpha, _restoreDepth);
            }
            _viewer = null;
            // Clearing lets the next `Render` rebuild the buffers from scratch instead of
            // appending to last frame's commands.
            _draw.Clear();
            _restoreDepth.Clear();
            _drawEvent = CameraEvent.BeforeForwardAlpha;
        }

        internal PortalSmoke Smoke => _smoke;

        // Render this portal's view.
        internal bool Render(Camera viewer, Transform portal, PortalSnapshot snapshot, bool refreshScene)
        {
            // Rebuilds this frame's opening. It picks the side's spiral, updates smoke, detaches
            // last frame's commands, and then either hands off to the reconstruction path or
            // refreshes and draws the direct image. It returns false when nothing can be drawn.
            _glowColor = PortalGlow.EdgeColor;
            var shape = _shape = PortalShape.For(portal) ?? PortalShape.Wood;
            var sideShape = shape.Side(SeenFromBehind(viewer, portal));
            // Side index 1 only when the behind-side shape is a different object from the portal's
            // own shape.
            int side = ReferenceEquals(sideShape, shape) ? 0 : 1;
            // The spiral is rebuilt only when its shape object changed, and the old meshes are
            // disposed first.
            if (_spirals[side] == null || !ReferenceEquals(_spirals[side].Shape, sideShape))
            {
                _spirals[side]?.Dispose();
                _spirals[side] = new PortalSpiral(sideShape);
            }
            _spiral = _spirals[side];
            // Smoke is created on demand while enabled and disposed as soon as it is switched off.
            if (PortalSmoke.Enabled)
            {
                _smoke ??= new PortalSmoke();
                _smoke.Update(portal, shape, Progress, viewer);
            }
            else if (_smoke != null)
            {
                _smoke.Dispose();
                _smoke = null;
            }
            // Must run before any draw is appended; otherwise `_draw` would still hold last
            // frame's commands and could be attached twice.
            Detach();
            bool deferred = viewer.actualRenderingPath == RenderingPath.DeferredShading;
            // Any image rendered from another snapshot is stale and may not be shown.
            if (_imageSnapshot != snapshot)
            {
                HasImage = false;
                _imageSnapshot = null;
            }
            MapView(viewer, portal, snapshot, out var entry, out var entryRotation,
                out var exit, out var exitRotation, out var eye);
            if (Reconstruct && snapshot.ImageCapture != null)
            {
                // The direct image is not used by the reconstruction path, so its memory is freed
                // while that path runs.
                if (_image != null) ReleaseImage();
                return DrawReconstruction(viewer, snapshot, entry, entryRotation, exit, exitRotation, eye, refreshScene);
            }
            // In reconstruction mode without an image capture, only an image that already exists
            // for this snapshot can be shown.
            if (Reconstruct && !HasImage) return false;

            EnsureImage(viewer.allowHDR);
            // When `Configure` refuses the view, nothing is drawn this frame and the existing
            // image is kept.
            if (!PortalProjection.Configure(_camera, eye, exit, exitRotation,
                _shape.Width, _shape.Height, snapshot.FarDistance))
                return false;

            // Re-renders only when the caller allows it and the image is missing, the eye moved
            // more than 1 mm, or lighting changed; otherwise the frozen image is reused.
            if (refreshScene && (!HasImage ||
                ((eye - _renderedEye).sqrMagnitude >= 1e-6f
                 || _renderedLighting != snapshot.LightingVersion)))
            {
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                PortalOcclusion.Match(_camera);
                // Backdrop fog is set just for this render and cleared in `finally`, so later
                // renders do not inherit it even if this one throws.
                PortalSnapshot.SetBackdropFog(snapshot.FogShape);
                try
                {
                    // A deferred viewer gets a deferred render with the game's fog model; a
                    // forward viewer gets a forward render without one.
                    snapshot.Render(_camera, deferred ? RenderingPath.DeferredShading : RenderingPath.Forward,
                        deferred ? PortalFog.GameFog(viewer) : null);
                }
                finally
                {
                    PortalSnapshot.SetBackdropFog(Vector4.zero);
                }
                // Timing is recorded only for renders that actually happened.
                RecordSceneRender(snapshot, started);
                SceneRenderCount++;
                HasImage = true;
                _imageSnapshot = snapshot;
                _renderedEye = eye;
                _renderedLighting = snapshot.LightingVersion;
            }
            if (!HasImage) return false;

            _spiral.SetProgress(Progress);
            // The aperture is drawn with the depth-pushed entry matrix, so it sits slightly behind
            // the portal plane yet keeps its place on screen.
            AppendAperture(_draw, _spiral.Mesh, _spiral.FeatherMesh,
                DepthPushed(viewer.transform.position, entry, entryRotation),
                _material, _featherMaterial);
            _viewer = viewer;
            // Added at `BeforeForwardAlpha`, the event `Detach` left in `_drawEvent`.
            viewer.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _draw);
            return true;
        }

        internal bool SeenFromBehind(Camera viewer, Transform portal) => SeenFromBehind(viewer, portal, _shape);

        internal static bool SeenFromBehind(Camera viewer, Transform portal, PortalShape shape)
        {
            // Uses the shape's centre height on the portal plane, not the transform origin.
            Vector3 center = portal.position + portal.rotation * new Vector3(0f, shape.CenterHeight, 0f);
            // Behind means the viewer lies on the negative side of the portal's forward axis; a
            // viewer exactly on the plane counts as in front.
            return Vector3.Dot(viewer.transform.position - center, portal.forward) < 0f;
        }

        // Distance the opening is pushed back from the viewer. Small when the game's own
        // portal effect is hidden.
        internal static float DepthPush
        {
            // Either 0.02 or 0.35 world units, depending on the configuration; without a
            // configuration loaded it is 0.35.
            get => PortalPreviewPlugin.Cfg != null && PortalPreviewPlugin.Cfg.HideGamePortalEffect.Value
                ? 0.02f : 0.35f;
        }

        // The world matrix the opening is drawn with: scaled about the eye by
        // (eyeDist + DepthPush) / eyeDist, so the opening keeps its place on screen while it
        // recedes. With the eye nearly level with the opening it is left unscaled.
        internal static Matrix4x4 DepthPushed(Vector3 eye, Vector3 entry, Quaternion entryRotation)
        {
            var entryMatrix = Matrix4x4.TRS(entry, entryRotation, Vector3.one);
            // Signed distance of the eye in front of the entry plane, along the entry frame's
            // forward axis.
            float eyeDist = Vector3.Dot(eye - entry, entryRotation * Vector3.forward);
            // An eye at, behind or within 0.01 of the plane would give an extreme or inverted
            // scale, so the plain entry matrix is used.
            if (eyeDist <= 0.01f) return entryMatrix;
            // Example: eye 2 units away with a push of 0.35 gives f = 1.175. Every point moves
            // away from the eye along its own line of sight, so its screen position stays the
            // same.
            float f = (eyeDist + DepthPush) / eyeDist;
            return Matrix4x4.Translate(eye) * Matrix4x4.Scale(Vector3.one * f) * Matrix4x4.Translate(-eye) * entryMatrix;
        }

        private static Material ReconstructionMaterial(bool feather = false, bool weather = false)
        {
            // Example: feather with weather gives id 3. Each variant is created once and kept for
            // the life of the process.
            int id = (feather ? 1 : 0) | (weather ? 2 : 0);
            if (ReconstructionMaterials[id] != null) return ReconstructionMaterials[id];
            var material = new Material(PortalShaders.Reconstruct) { hideFlags = HideFlags.HideAndDontSave };
            if (feather)
            {
                // The feather variant draws in the transparent queue with alpha blending and no
                // depth write, so the soft edge blends over what is behind it.
                material.renderQueue = 3000;
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
            }
            if (weather) material.EnableKeyword("PORTAL_MOVING_WEATHER");
            return ReconstructionMaterials[id] = material;
        }


        private static float Reach(float spacing) => PreviewQualityPolicy.Reach(spacing, EyeCaptureReach);

        // Tracks the eye's direction of travel in steps of at least MotionStep.
        private void TrackMotion(Vector3 eye, PortalSnapshot snapshot)
        {
            // Resets the anchor with no direction when there is no anchor yet, when the snapshot
            // changed, or when the eye jumped more than 2 units (squared 4).
            var now = Time.realtimeSinceStartup;
            if (_motionAt < 0f || !ReferenceEquals(_motionSnapshot, snapshot)
                || (eye - _motionAnchor).sqrMagnitude > 4f)
            {
                _motionAnchor = eye;
                _motionDirection = Vector3.zero;
                _motionAt = now;
                _motionSnapshot = snapshot;
                return;
            }
            var travel = eye - _motionAnchor;
            // Small moves leave the anchor in place, so slow motion adds up: at 0.02 per step, the
            // third step reaches 0.06 and records a direction.
            if (travel.sqrMagnitude < MotionStep * MotionStep) return;
            _motionDirection = travel.normalized;
            _motionAnchor = eye;
            _motionAt = now;
        }

        /// <summary>
        /// Motion counts only while prediction is on and the last recorded step is under
        /// `MotionMemory` seconds old; otherwise it is zero.
        /// </summary>
        private Vector3 MotionDirection =>
            EyePrediction && Time.realtimeSinceStartup - _motionAt < MotionMemory
                ? _motionDirection : Vector3.zero;

        private bool NeedsEyeCapture(
            PortalSnapshot snapshot,
            Vector3 eye,
            Quaternion exitRotation,
            out float spacing,
            out Vector3 direction,
            out float nearest)
        {
            // Decides whether a new eye capture is needed, and invalidates stale captures along
            // the way. Outputs are the capture spacing, the predicted motion direction, and the
            // distance to the nearest valid capture, which is `float.MaxValue` when there is none.
            spacing = PreviewQualityPolicy.Spacing(Quality, EyeRecaptureDistance);
            direction = Vector3.zero;
            nearest = float.MaxValue;
            // Zero or negative spacing turns eye captures off and drops both slots.
            if (spacing <= 0f)
            {
                _eyes[0].Valid = _eyes[1].Valid = false;
                return false;
            }
            TrackMotion(eye, snapshot);
            int version = snapshot.ImageCapture?.LightingVersion ?? snapshot.LightingVersion;
            // A capture goes stale when its snapshot differs, the exit rotation turned by 1° or
            // more, or the lighting version it was taken under changed.
            foreach (var sample in _eyes)
                if (sample.Valid
                    && (!ReferenceEquals(sample.Snapshot, snapshot)
                        || Quaternion.Angle(sample.Rotation, exitRotation) >= 1f
                        || sample.LightingVersion != version))
                    sample.Valid = false;
            // No capture is taken while the image capture's lighting version differs from the
            // snapshot's. `SetEyeProperties` hides samples whose version does not match the
            // capture's, so such a capture would never be shown.
            if (version != snapshot.LightingVersion) return false;
            // Without prediction only the newest slot is kept, and the other is dropped.
            if (!EyePrediction && _eyes[1 - _newest].Valid)
                _eyes[1 - _newest].Valid = false;
            var newest = _eyes[_newest];
            bool anyCapture = _eyes[0].Valid || _eyes[1].Valid;
            foreach (var sample in _eyes)
                if (sample.Valid) nearest = Mathf.Min(nearest, (eye - sample.Origin).magnitude);

            direction = MotionDirection;
            // Travel is measured from where the eye actually was when the newest capture was
            // taken, not from the possibly forward-shifted capture point.
            float travel = (eye - newest.TakenAt).magnitude;
            // Ahead needs motion, an eye level with or past the newest origin along that motion,
            // and enough travel. That travel is half the spacing after a predicted capture, and
            // 0.1 after an ordinary one.
            bool ahead = newest.Valid && direction != Vector3.zero
                && Vector3.Dot(eye - newest.Origin, direction) >= 0f
                && travel >= (newest.Ahead ? spacing * 0.5f : 0.1f);
            bool moving = direction != Vector3.zero;
            bool settled = PreviewQualityPolicy.Settle(Quality, moving, anyCapture, nearest);
            bool allowed = PreviewQualityPolicy.MayCapture(MainView || !MainViewOnly, moving);
            // If the policy does not keep captures at this distance, both slots are dropped.
            if (!PreviewQualityPolicy.KeepsCaptures(allowed, nearest, Reach(spacing)))
                _eyes[0].Valid = _eyes[1].Valid = false;
            // A capture is wanted only when allowed, and when there is no capture, the nearest is
            // beyond the spacing, the eye has moved ahead, or the policy reports it settled.
            return allowed && ((!anyCapture || nearest > spacing) || ahead || settled);
        }

        private void UpdateEyeCapture(
            PortalSnapshot snapshot,
            Vector3 eye,
            Vector3 exit,
            Quaternion exitRotation,
            bool allowed,
            PostProcessing.FogModel fog)
        {
            // A capture taken with fog does not match a draw without fog, and the reverse, so a
            // change of fog state drops it.
            foreach (var existing in _eyes)
                if (existing.Valid && (fog != null) != existing.Fogged) existing.Valid = false;
            // `NeedsEyeCapture` runs before the `allowed` check, so stale captures are invalidated
            // even on frames that may not capture.
            if (!NeedsEyeCapture(snapshot, eye, exitRotation, out float spacing, out var direction, out float nearest)
                || !allowed)
            {
                return;
            }

            // Another portal that needs the same viewpoint may have captured this frame already.
            if ((_eyes[0].Valid || _eyes[1].Valid) && _eyeCaptureFrame == Time.frameCount
                && !ReferenceEquals(_eyeCaptureView, this) && nearest <= EyeCaptureReach) return;

            // Eye position in the exit frame; its negative z is the depth behind the exit plane.
            Vector3 eyeLocal = Quaternion.Inverse(exitRotation) * (eye - exit);
            if (-eyeLocal.z < MotionStep) return;

            // Capture ahead along the direction of travel, unless that point comes too close
            // to the exit plane.
            Vector3 sampleEye = eye + direction * PreviewQualityPolicy.Ahead(spacing);
            // The candidate is rejected when it lies less than max(0.25, half the eye's depth)
            // behind the exit. For example, an eye 2 deep needs the sample at least 1 deep, and an
            // eye 0.4 deep needs it 0.25 deep.
            Vector3 sampleLocal = Quaternion.Inverse(exitRotation) * (sampleEye - exit);
            if (-sampleLocal.z < Mathf.Max(0.25f, -eyeLocal.z * 0.5f))
            {
                sampleEye = eye;
                sampleLocal = eyeLocal;
            }

            // Fill an empty slot first; otherwise replace the capture farthest from the eye.
            int slot = !_eyes[_newest].Valid ? _newest
                : (!_eyes[1 - _newest].Valid ? 1 - _newest
                    : (eye - _eyes[0].Origin).sqrMagnitude > (eye - _eyes[1].Origin).sqrMagnitude ? 0 : 1);
            // Without prediction, the newest slot is always overwritten.
            if (!EyePrediction) slot = _newest;
            var sample = _eyes[slot];
            // Invalidated before capturing, so an early return below leaves the slot marked
            // unusable rather than half updated.
            sample.Valid = false;
            float distance = -sampleLocal.z;
            float coverageReach = Reach(spacing);
            // Widens the coverage by the reach, in proportion to depth, capped at 2. For example,
            // distance 2 and reach 0.5 give 2 / 1.5 ≈ 1.33, while distance 0.6 and reach 0.5 give
            // 0.6 / 0.3 = 2.
            float outwardScale = distance / Mathf.Max(distance * 0.5f, distance - coverageReach);

            // Widen the opening by the reach and a fixed edge band on each side, then scale
            // the result outward.
            const float OldSupport = 0.1f;
            // Example: a reach of 0.5 gives a margin of 2 × 0.5 + 2 × 0.1 = 1.2, added to the
            // shape's width and height before scaling.
            float exposureMargin = 2f * coverageReach + 2f * OldSupport;
            float coverageWidth = (_shape.Width + exposureMargin) * outwardScale;
            float coverageHeight = (_shape.Height + exposureMargin) * outwardScale;

            // Each sample owns its rectangular frustum, tightened per axis where possible.
            Vector4 frustum = new Vector4(
                (-coverageWidth * 0.5f - sampleLocal.x) / distance,
                (coverageWidth * 0.5f - sampleLocal.x) / distance,
                (-coverageHeight * 0.5f - sampleLocal.y) / distance,
                (coverageHeight * 0.5f - sampleLocal.y) / distance);
            // The default frustum holds tangents (left, right, bottom, top) of a rectangle centred
            // on the opening, offset by the sample's sideways position and divided by its depth.
            // Both axes must succeed for the tighter frustum to replace it.
            bool oblique = false;
            if (TightEyeFrustum
                && PortalCaptureFrustum.TryAxis(_shape.Width, sampleLocal.x, distance, coverageReach, out var left, out var right)
                && PortalCaptureFrustum.TryAxis(_shape.Height, sampleLocal.y, distance, coverageReach, out var bottom, out var top))
            {
                oblique = true;
                frustum = new Vector4(left, right, bottom, top);
                // Coverage sizes are rebuilt from the tight tangents, so the texture size below
                // follows the tightened frustum.
                coverageWidth = (right - left) * distance;
                coverageHeight = (top - bottom) * distance;
            }
            // If the hidden camera cannot be set to this frustum, no capture is made and the slot
            // stays invalid.
            if (!PortalProjection.ConfigureTangents(
                _camera, sampleEye, exitRotation, distance, frustum, snapshot.FarDistance)) return;

            // About twice the direct image's pixels per unit of height, over the covered height.
            // For example, `_height` 512, coverage 3 and shape height 2 give 1536, clamped to 128
            // up to the limit.
            int neededHeight = Mathf.Clamp(
                Mathf.RoundToInt(2f * _height * coverageHeight / _shape.Height), 128, EyeCaptureLimit);
            // Stable sizing snaps the height to a fixed ladder so small changes reuse the texture;
            // width is snapped only for the oblique frustum.
            int height = StableEyeTextures
                ? EyeTextureHeight(neededHeight, sample.Color != null ? sample.Color.height : 0, EyeCaptureLimit)
                : neededHeight;
            int width = Mathf.Clamp(
                Mathf.RoundToInt(height * coverageWidth / coverageHeight), 64, EyeCaptureLimit);
            if (StableEyeTextures && oblique)
                width = EyeTextureSize(width, sample.Color != null ? sample.Color.width : 0, 64, EyeCaptureLimit);

            // Occasionally measure the GPU cost of one capture; timing every capture would
            // stall the pipeline.
            bool timed = TimeCaptures && SystemInfo.supportsAsyncGPUReadback
                && CaptureCostSamples.WantsSample(
                    snapshot.EyeCapturesTaken + 1,
                    snapshot.CaptureTimed,
                    Time.realtimeSinceStartup - _lastTimedAt);

            // The capture time recorded below includes any texture allocation as well as the
            // render.
            long allocationStarted = System.Diagnostics.Stopwatch.GetTimestamp();
            // Both textures are recreated together whenever the size changes. Colour has mips
            // filled by hand after rendering; distance is point-sampled so values are never
            // blended.
            if (sample.Color == null || sample.Color.height != height || sample.Color.width != width)
            {
                long textureStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                ++FrameAllocations;
                sample.Release();
                ++EyeTextureAllocations;
                sample.Color = new RenderTexture(width, height, 24, PortalCapture.ColorFormat)
                    {
                        name = "Frozen portal eye colour",
                        hideFlags = HideFlags.HideAndDontSave,
                        useMipMap = true,
                        autoGenerateMips = false
                    };
                sample.Color.filterMode = FilterMode.Trilinear;
                sample.Color.wrapMode = TextureWrapMode.Clamp;
                sample.Distance = new RenderTexture(width, height, 0, PortalCapture.DistanceFormat)
                    {
                        name = "Frozen portal eye distance",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                sample.Distance.filterMode = FilterMode.Point;
                sample.Distance.wrapMode = TextureWrapMode.Clamp;
                sample.Color.Create();
                sample.Distance.Create();
                FrameAllocationTicks += System.Diagnostics.Stopwatch.GetTimestamp() - textureStarted;
            }
            sample.Frustum = frustum;
            // Depth-to-distance conversion runs after the camera finishes. It needs this sample's
            // frustum to turn depth into distance, followed by water distances written into the
            // same targets.
            if (_eyeDepthMaterial == null)
                _eyeDepthMaterial = new Material(PortalShaders.DepthToDistance) { hideFlags = HideFlags.HideAndDontSave };
            _eyeDepthMaterial.SetVector("_PortalFrustum", sample.Frustum);
            _eyeDepth.Clear();
            _eyeDepth.Blit(BuiltinRenderTextureType.CameraTarget, sample.Distance, _eyeDepthMaterial);
            snapshot.AppendWaterDistance(_eyeDepth, _camera, sample.Distance, sample.Color);

            // The hidden camera is borrowed for the capture, with the sample as its target and HDR
            // on. Both settings are restored in `finally`, so the direct path keeps its own
            // target.
            var previousTarget = _camera.targetTexture;
            bool previousHdr = _camera.allowHDR;
            _camera.targetTexture = sample.Color;
            _camera.allowHDR = true;
            _camera.AddCommandBuffer(CameraEvent.AfterEverything, _eyeDepth);
            if (timed) Drain(sample.Distance); // queue finished, so the copy measures alone
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            PortalOcclusion.Match(_camera);
            BindWaterReflection(snapshot.ImageCapture);
            var source = snapshot.ImageCapture;
            // Backdrop fog and the reflection binding are set only for this render and cleared in
            // `finally`.
            PortalSnapshot.SetBackdropFog(fog != null ? source.SceneFogShape : Vector4.zero, source.FogColor);
            try
            {
                snapshot.Render(
                    _camera,
                    RenderingPath.DeferredShading,
                    fog);
                RecordSceneRender(snapshot, started);
            }
            finally
            {
                PortalSnapshot.SetBackdropFog(Vector4.zero);
                BindWaterReflection(null);
                _camera.RemoveCommandBuffer(CameraEvent.AfterEverything, _eyeDepth);
                _camera.targetTexture = previousTarget;
                _camera.allowHDR = previousHdr;
            }
            // Mips must be generated here because automatic generation is off, and
            // `SetEyeProperties` reports the mip count to the shader.
            sample.Color.GenerateMips();

            if (timed)
            {
                Drain(sample.Distance); // finish the render before reading its duration
                // Elapsed wall time between the two drains, in milliseconds, recorded with the
                // texture limit it was measured at.
                TimedCaptureMs = (float)((System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                    / System.Diagnostics.Stopwatch.Frequency);
                TimedCaptureLimit = EyeCaptureLimit;
                _lastTimedAt = Time.realtimeSinceStartup;
                snapshot.CaptureTimed = true;
            }

            // Counted on the snapshot so `CaptureCostSamples` can decide when to time another
            // capture.
            snapshot.EyeCapturesTaken++;
            // The hidden camera's world-to-local transform at capture time; `SetEyeProperties`
            // combines it with the capture origin for the shader.
            sample.WorldToLocal = _camera.transform.worldToLocalMatrix;
            sample.Origin = sampleEye;
            // `TakenAt` is the real eye and `Origin` the possibly forward-shifted capture point;
            // `Ahead` records whether they differ.
            sample.TakenAt = eye;
            sample.Ahead = sampleEye != eye;
            sample.Rotation = exitRotation;
            sample.Snapshot = snapshot;
            sample.LightingVersion = snapshot.LightingVersion;
            sample.Fogged = fog != null;
            sample.Valid = true;
            _newest = slot;
            {
                // Marks this frame as captured by this view, so other views with nearby captures
                // skip their own capture.
                EyeCaptureCount++;
                FrameCaptures++;
                FrameCaptureTicks +=
                    System.Diagnostics.Stopwatch.GetTimestamp() - allocationStarted;
                _eyeCaptureFrame = Time.frameCount;
                _eyeCaptureView = this;
            }
        }

        /// <summary>
        /// Blocks until a GPU readback of the texture completes, which waits for queued work on it
        /// to finish.
        /// </summary>
        private static void Drain(RenderTexture texture) => AsyncGPUReadback.Request(texture).WaitForCompletion();

        // Binds a capture's reflection textures globally. Without a capture a 1x1 placeholder
        // array is bound instead.
        internal static void BindWaterReflection(PortalCapture capture)
        {
            if (_noReflection == null)
            {
                // Created once, and made non-readable by `Apply`, since it is only ever bound to
                // shaders.
                _noReflection = new Texture2DArray(1, 1, 1, TextureFormat.RGBAHalf, false) { hideFlags = HideFlags.HideAndDontSave };
                _noReflection.Apply(false, true);
            }
            bool live = capture != null;
            Shader.SetGlobalTexture(ReflectColorId, live ? capture.Color : _noReflection);
            Shader.SetGlobalTexture(ReflectDistanceId, live ? capture.Distance : _noReflection);
            Shader.SetGlobalTexture(ReflectFarId, live ? capture.Far : _noReflection);
            // Without a capture, origin and march limit are zero.
            Shader.SetGlobalVector(ReflectOriginId, live
                ? new Vector4(capture.Origin.x, capture.Origin.y, capture.Origin.z, 1f) : Vector4.zero);
            Shader.SetGlobalFloat(ReflectLimitId, live ? capture.MarchLimit : 0f);
        }

        /// <summary>
        /// Clears the shared capture marker, so the next view does not skip its capture on the
        /// strength of an earlier one.
        /// </summary>
        internal static void ForgetFrameCapture() => _eyeCaptureFrame = -1;

        private void RecordEyeCoverage(Vector3 eye)
        {
            // With no valid capture, `nearest` stays at `MaxValue` and is counted as beyond reach.
            float nearest = float.MaxValue;
            foreach (var sample in _eyes)
                if (sample.Valid) nearest = Mathf.Min(nearest, (eye - sample.Origin).magnitude);
            if (nearest > Reach(PreviewQualityPolicy.Spacing(Quality, EyeRecaptureDistance)))
                ++EyeBeyondReach;
            else
                EyeCoverageMax = Mathf.Max(EyeCoverageMax, nearest);
        }

        // Power-of-two-fourth spacing (about 19% apart) near the request, so small motion
        // reuses the same shape and its mip chain instead of reallocating and regenerating.
        internal static int EyeTextureHeight(int needed, int current, int limit) =>
            EyeTextureSize(needed, current, 128, limit);

        private static int EyeTextureSize(int needed, int current, int minimum, int limit)
        {
            // Works in quarter steps of log2. Example: needed 1000 gives 39.86; a current size of
            // 1024 gives 40, a difference under 0.9, so 1024 is kept.
            float logNeeded = Mathf.Log(needed, 2f) * 4f;
            if (current > 0 && current <= limit
                && Mathf.Abs(Mathf.Log(current, 2f) * 4f - logNeeded) < 0.9f)
                return current;
            // Otherwise it rounds to the nearest quarter step and then to a multiple of 8. Needed
            // 700 gives step 38, and 2^9.5 = 724.08, so 724.08 / 8 rounds to 91 and the size is
            // 728.
            return Mathf.Clamp(
                Mathf.RoundToInt(Mathf.Pow(2f, Mathf.Round(logNeeded) / 4f) / 8f) * 8, minimum, limit);
        }

        private void ReleaseEyeTextures()
        {
            foreach (var sample in _eyes) sample.Release();
        }

        /// <summary>
        /// Reports held textures, which may exist even when both slots are invalid.
        /// </summary>
        internal bool HoldsEyeCaptures => _eyes[0].Color != null || _eyes[1].Color != null;

        internal void ReleaseEyeCaptures() => ReleaseEyeTextures();

        private void SetEyeProperties(PortalCapture capture)
        {
            // Fills both eye slots on every draw, so the shader never reads last frame's values
            // for a slot.
            for (int i = 0; i < _eyes.Length; ++i)
            {
                var sample = _eyes[i];
                // A slot is shown only if valid, allocated and taken under the same lighting
                // version as the image capture; otherwise black textures and a zero flag are
                // bound.
                bool present = sample.Valid && sample.Color != null && sample.LightingVersion == capture.LightingVersion;
                _reconstructProperties.SetTexture(EyeColorIds[i], present ? sample.Color : Texture2D.blackTexture);
                _reconstructProperties.SetTexture(EyeDistanceIds[i], present ? sample.Distance : Texture2D.blackTexture);
                // Takes capture-relative positions into the sample camera's local space by adding
                // the capture origin back first.
                _reconstructProperties.SetMatrix(EyeFromCaptureIds[i],
                    sample.WorldToLocal * Matrix4x4.Translate(capture.Origin));
                _reconstructProperties.SetVector(EyeFrustumIds[i], sample.Frustum);
                // Packs the present flag, texture height, highest mip index and the
                // surface-continuity switch.
                _reconstructProperties.SetVector(EyeParamsIds[i], new Vector4(present ? 1f : 0f,
                    present ? sample.Color.height : 1f, present ? sample.Color.mipmapCount - 1 : 0,
                    SurfaceContinuity ? 1f : 0f));
                // z is the larger tangent span per distance texel of the two axes, the angular
                // size of one texel.
                _reconstructProperties.SetVector(EyeTexelIds[i], present
                    ? new Vector4(1f / sample.Distance.width, 1f / sample.Distance.height,
                        Mathf.Max((sample.Frustum.y - sample.Frustum.x) / sample.Distance.width,
                                  (sample.Frustum.w - sample.Frustum.z) / sample.Distance.height), 0f)
                    : Vector4.zero);
                // Sample origin relative to the capture origin, matching the capture-relative
                // space used above.
                Vector3 sampleOffset = sample.Origin - capture.Origin;
                _reconstructProperties.SetVector(EyeOriginIds[i],
                    new Vector4(sampleOffset.x, sampleOffset.y, sampleOffset.z, 0f));
            }
        }

        internal bool EyeCaptureData(int i, out RenderTexture distance, out Vector4 frustum, out Matrix4x4 worldToLocal)
        {
            // Distance is null for an invalid slot, but the frustum and matrix are returned as
            // stored.
            var sample = _eyes[i];
            distance = sample.Valid ? sample.Distance : null;
            frustum = sample.Frustum;
            worldToLocal = sample.WorldToLocal;
            return sample.Valid;
        }

        private bool DrawReconstruction(Camera viewer, PortalSnapshot snapshot, Vector3 entry, Quaternion entryRotation,
            Vector3 exit, Quaternion exitRotation, Vector3 eye, bool refreshScene)
        {
            // Binds the image capture, eye captures, motion matrices and edge settings into one
            // property block. It then appends the reconstruction draw to the viewer and marks the
            // image as present.
            var capture = snapshot.ImageCapture;
            snapshot.LastViewedAt = Time.realtimeSinceStartup;
            // When OtherAir owns the fog on screen, the opening draws no game fog of its own.
            bool suppressFog = AirOnScreen(viewer);
            // The game's fog model is used only on a deferred viewer and only when no other fog
            // owner is on screen.
            PostProcessing.FogModel fog = viewer.actualRenderingPath == RenderingPath.DeferredShading && !suppressFog
                ? PortalFog.GameFog(viewer) : null;
            // `refreshScene` is what allows a new eye capture on this frame.
            UpdateEyeCapture(snapshot, eye, exit, exitRotation, refreshScene, fog);
            RecordEyeCoverage(eye);
            // Exit frame, turned a half turn, expressed relative to the capture origin. Composed
            // with the inverse entry frame, it carries entry-side world points into
            // capture-relative space.
            Matrix4x4 exitToCapture = Matrix4x4.Translate(-capture.Origin)
                * Matrix4x4.TRS(exit, exitRotation * PortalProjection.HalfTurn, Vector3.one);
            Matrix4x4 entryToCapture = exitToCapture * Matrix4x4.TRS(entry, entryRotation, Vector3.one).inverse;
            bool sceneFog = fog != null && capture.SceneFogEnabled;

            _reconstructProperties.Clear();
            _reconstructProperties.SetMatrix(EntryToCaptureId, entryToCapture);
            // Exit plane in capture-relative space: the capture's normal, with an offset that puts
            // the exit point on the plane.
            _reconstructProperties.SetVector(PlaneId, new Vector4(
                capture.Normal.x, capture.Normal.y, capture.Normal.z,
                -Vector3.Dot(capture.Normal, exit - capture.Origin)));
            _reconstructProperties.SetVector(FogId, sceneFog
                ? capture.SceneFogShape : Vector4.zero);
            // y is the viewer's angle per screen pixel, scaled by `FieldOfView`: a 60° field over
            // 1080 pixels gives about 0.00097 radians.
            _reconstructProperties.SetVector(ParamsId, new Vector4(capture.FaceSize,
                viewer.fieldOfView * Mathf.Deg2Rad / Mathf.Max(1, viewer.pixelHeight) * FieldOfView,
                capture.MarchLimit, capture.MipCount - 1));
            _reconstructProperties.SetTexture(ColorId, capture.Color);
            _reconstructProperties.SetTexture(DistanceId, capture.Distance);
            _reconstructProperties.SetTexture(FarId, capture.Far);
            _reconstructProperties.SetTexture(FogColorId, capture.FogColor);
            _drawWeather = snapshot.BindWeather(_reconstructProperties, capture);
            SetEyeProperties(capture);
            var settings = PortalPreviewPlugin.Cfg;
            _reconstructProperties.SetVector(GlowColorId, _glowColor);
            // Edge style, width clamped to 0.25–3, strength clamped to 0–2, and time. All three
            // settings fall back to 1 without a configuration.
            _reconstructProperties.SetVector(EdgeId, new Vector4(
                settings != null ? (float)settings.FrozenPortalEdgeStyle.Value : 1f,
                settings != null ? Mathf.Clamp(settings.FrozenPortalEdgeWidth.Value, 0.25f, 3f) : 1f,
                settings != null ? Mathf.Clamp(settings.FrozenPortalEdgeStrength.Value, 0f, 2f) : 1f,
                EdgeTimeOverride ?? Time.time));
            MotionMatrices(viewer, out var currentMotion, out var previousMotion, out var previousMotionEye);
            // The shader is told widening is active only when `FieldOfView` exceeds 1.
            // Previous-frame widening uses the previous eye from the motion history.
            bool widenActive = FieldOfView > 1f;
            Vector3 widened = PortalProjection.WidenEye(viewer.transform.position, entry, FieldOfView);
            Vector3 widenedPrevious = PortalProjection.WidenEye(previousMotionEye, entry, FieldOfView);
            Vector3 entryForward = entryRotation * Vector3.forward;
            _reconstructProperties.SetVector(WidenEyeId,
                new Vector4(widened.x, widened.y, widened.z, widenActive ? 1f : 0f));
            _reconstructProperties.SetVector(WidenPreviousId, widenedPrevious);
            // Entry plane in world space, written as a normal and an offset.
            _reconstructProperties.SetVector(EntryPlaneId, new Vector4(
                entryForward.x, entryForward.y, entryForward.z,
                -Vector3.Dot(entryForward, entry)));
            _reconstructProperties.SetMatrix(MotionCurrentId, currentMotion);
            _reconstructProperties.SetMatrix(MotionPreviousId, previousMotion);
            // Adds the capture origin back, so the result maps world points at the entry to world
            // points at the exit.
            EntryToExit = Matrix4x4.Translate(capture.Origin) * entryToCapture;
            // Mesh progress is updated only when the spiral is not animated in the shader;
            // otherwise progress goes in the spiral vector.
            if (!ShaderSpiral) _spiral.SetProgress(Progress);
            _reconstructProperties.SetVector(SpiralId,
                ShaderSpiral ? new Vector4(Mathf.Clamp01(Progress), 0f, 1f, 0f) : Vector4.zero);
            AppendReconstruction(viewer, DepthPushed(viewer.transform.position, entry, entryRotation), suppressFog);
            // When another fog owner is on screen, the opening draws before opaque image effects
            // instead of before transparent geometry.
            _drawEvent = suppressFog ? CameraEvent.BeforeImageEffectsOpaque : CameraEvent.BeforeForwardAlpha;
            _viewer = viewer;
            viewer.AddCommandBuffer(_drawEvent, _draw);
            // With OtherAir's fog, the opening's depth is written again before transparent geometry.
            if (suppressFog)
                viewer.AddCommandBuffer(CameraEvent.BeforeForwardAlpha, _restoreDepth);
            // The reconstruction path has no image texture; `HasImage` only reports that something
            // was drawn.
            HasImage = true;
            return true;
        }

        private static bool AirOnScreen(Camera viewer)
            => OtherAir.OwnsFog && WriteVirtualBuffers && viewer.actualRenderingPath == RenderingPath.DeferredShading
               && (viewer.depthTextureMode & DepthTextureMode.Depth) != 0;

        // Draws the reconstructed opening. When the viewer reads depth or motion vectors, extra
        // passes write the opening into those buffers alongside a temporary virtual distance
        // target; with OtherAir's fog the depth pass is repeated from the restore buffer.
        private void AppendReconstruction(Camera viewer, Matrix4x4 matrix, bool air)
        {
            // With the shader spiral, no mesh is drawn at Progress 0. The feather reuses the
            // reconstruction mesh only while Progress is strictly between 0 and 1.
            bool renderingSpiral = Progress > 0f;
            var mesh = ShaderSpiral ? (renderingSpiral ? _spiral.ReconstructionMesh : null) : _spiral.Mesh;
            var featherMesh = ShaderSpiral
                ? (renderingSpiral && Progress < 1f ? mesh : null)
                : _spiral.FeatherMesh;
            bool wantsDepth = (viewer.depthTextureMode & DepthTextureMode.Depth) != 0;
            bool wantsMotionVectors = (viewer.depthTextureMode & DepthTextureMode.MotionVectors) != 0;
            bool virtualBuffers = WriteVirtualBuffers && (wantsDepth || wantsMotionVectors)
                && mesh != null && mesh.vertexCount > 0;

            // Fog keywords are switched off for these draws and switched back on at the end to
            // match the scene's fog settings.
            _draw.DisableShaderKeyword("FOG_LINEAR");
            _draw.DisableShaderKeyword("FOG_EXP");
            _draw.DisableShaderKeyword("FOG_EXP2");
            if (virtualBuffers)
            {
                // Camera-sized (-1, -1) single-channel float target, cleared to zero and then
                // bound with the camera target as a second colour output.
                _draw.GetTemporaryRT(VirtualDistanceId, -1, -1, 0, FilterMode.Point, RenderTextureFormat.RFloat);
                _draw.SetRenderTarget(VirtualDistanceId);
                _draw.ClearRenderTarget(false, true, Color.clear);
                _draw.SetRenderTarget(ColorAndDistance, BuiltinRenderTextureType.CameraTarget);
            }
            if (mesh != null && mesh.vertexCount > 0)
                _draw.DrawMesh(mesh, matrix, ReconstructionMaterial(weather: _drawWeather), 0, 0, _reconstructProperties);
            if (virtualBuffers)
            {
                var depthTarget = viewer.actualRenderingPath == RenderingPath.DeferredShading
                    ? BuiltinRenderTextureType.ResolvedDepth
                    : BuiltinRenderTextureType.Depth;
                if (wantsDepth)
                {
                    // Depth of the shown surface is forced on when another fog owner is present,
                    // or when `DepthOfShownSurface` is set.
                    _draw.SetGlobalFloat(DepthOfSurfaceId,
                        air || DepthOfShownSurface ? 1f : 0f);
                    _draw.SetRenderTarget(BuiltinRenderTextureType.CameraTarget,
                        depthTarget);
                    // Pass 1 writes the opening into the resolved depth on deferred, or the plain
                    // depth otherwise.
                    _draw.DrawMesh(mesh, matrix, ReconstructionMaterial(), 0, 1, _reconstructProperties);
                }
                if (wantsMotionVectors)
                {
                    _draw.SetRenderTarget(BuiltinRenderTextureType.MotionVectors);
                    // Pass 2 writes the opening's motion into the motion-vector buffer.
                    _draw.DrawMesh(mesh, matrix, ReconstructionMaterial(), 0, 2, _reconstructProperties);
                }
                _draw.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                // With another fog owner, the draw buffer runs earlier
                // (`BeforeImageEffectsOpaque`). The depth pass is repeated at
                // `BeforeForwardAlpha`, and the temporary target is released there, after its last
                // use.
                if (air && wantsDepth)
                {
                    _restoreDepth.SetGlobalFloat(DepthOfSurfaceId,
                        DepthOfShownSurface ? 1f : 0f);
                    _restoreDepth.SetRenderTarget(
                        BuiltinRenderTextureType.CameraTarget, depthTarget);
                    _restoreDepth.DrawMesh(
                        mesh, matrix, ReconstructionMaterial(), 0, 1, _reconstructProperties);
                    _restoreDepth.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    _restoreDepth.ReleaseTemporaryRT(VirtualDistanceId);
                }
                else
                {
                    _draw.ReleaseTemporaryRT(VirtualDistanceId);
                }
            }
            if (featherMesh != null && featherMesh.vertexCount > 0)
                _draw.DrawMesh(featherMesh, matrix, ReconstructionMaterial(true, _drawWeather),
                    0, 0, _reconstructProperties);

            // Matches the keyword to the scene's fog mode; any mode other than linear or
            // exponential selects squared exponential.
            if (RenderSettings.fog)
                _draw.EnableShaderKeyword(RenderSettings.fogMode == FogMode.Linear ? "FOG_LINEAR"
                    : (RenderSettings.fogMode == FogMode.Exponential ? "FOG_EXP" : "FOG_EXP2"));
        }

        // Maps points at the entry portal to the matching points at the exit portal.
        internal Matrix4x4 EntryToExit { get; private set; }

        // Records the viewer's projection for this frame, so the motion matrices use it
        // instead of the camera's non-jittered projection.
        internal static void RememberMotionProjection(Camera viewer)
        {
            // Ignored when there is no viewer.
            if (viewer == null) return;
            _projectionCamera = viewer;
            _projectionFrame = Time.frameCount;
            _baseProjection = viewer.projectionMatrix;
        }

        internal static void ResetMotionHistory()
        {
            // Clearing both cameras makes the next `MotionMatrices` call start fresh, with
            // previous equal to current.
            _motionCamera = null;
            _projectionCamera = null;
            _motionFrame = _projectionFrame = -1;
        }

        // Current and previous world-to-clip matrices, with previous eye.
        internal static void MotionMatrices(Camera viewer, out Matrix4x4 current,
            out Matrix4x4 previous, out Vector3 previousEye)
        {
            // Uses the projection stored for this viewer on this frame if there is one, otherwise
            // the camera's non-jittered projection.
            var projection = viewer == _projectionCamera && _projectionFrame == Time.frameCount
                ? _baseProjection : viewer.nonJitteredProjectionMatrix;
            var matrix = projection * viewer.worldToCameraMatrix;
            var eye = viewer.transform.position;
            // History advances once per viewer per frame. Later calls in the same frame reuse the
            // stored previous matrix and eye, so every portal sees the same pair.
            if (!ReferenceEquals(viewer, _motionCamera) || _motionFrame != Time.frameCount)
            {
                // History continues only if the same viewer was seen on the immediately preceding
                // frame. Otherwise previous equals current, which reads as no motion.
                bool continues = ReferenceEquals(viewer, _motionCamera)
                    && _motionFrame == Time.frameCount - 1;
                _motionPrevious = continues ? _motionCurrent : matrix;
                _motionPreviousEye = continues ? _motionCurrentEye : eye;
                _motionCurrent = matrix;
                _motionCurrentEye = eye;
                _motionCamera = viewer;
                _motionFrame = Time.frameCount;
            }
            current = matrix;
            // An override replaces the previous matrix and pairs it with the current eye.
            previous = MotionPreviousOverride ?? _motionPrevious;
            previousEye = MotionPreviousOverride != null ? eye : _motionPreviousEye;
        }

        private void RecordSceneRender(PortalSnapshot snapshot, long started)
        {
            // Wall-clock time of the render call in milliseconds, from stopwatch ticks.
            double milliseconds = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0
                / System.Diagnostics.Stopwatch.Frequency;
            _renderStatsTotalMs += milliseconds;
            _renderStatsMaxMs = System.Math.Max(_renderStatsMaxMs, milliseconds);
            _renderStatsSubmitMs += snapshot.LastSubmitMs;
            _renderStatsDraws += snapshot.LastSubmittedDraws;
            _renderStatsCount++;
            var now = Time.realtimeSinceStartup;
            // The first sample starts the window; a summary is logged once at least five seconds
            // have passed.
            if (_renderStatsAt <= 0f) _renderStatsAt = now;
            if (now - _renderStatsAt >= 5f)
            {
                // Averages divide by the sample count, which is at least 1 here because it was
                // just incremented.
                PortalPreviewPlugin.Diag($"[portal preview] Render cost: {_renderStatsCount} "
                    + $"{(Reconstruct ? "eye captures" : "scene updates")} "
                    + $"in {now - _renderStatsAt:F1}s at {RenderedSize}; "
                    + $"mean {_renderStatsTotalMs / _renderStatsCount:F1} ms "
                    + $"(submit {_renderStatsSubmitMs / _renderStatsCount:F1} ms, "
                    + $"{_renderStatsDraws / _renderStatsCount} direct draws + "
                    + $"{snapshot.InstancedBatchCount} instanced batches), "
                    + $"max {_renderStatsMaxMs:F1} ms");
                _renderStatsAt = now;
                _renderStatsTotalMs = _renderStatsMaxMs = _renderStatsSubmitMs = 0;
                _renderStatsDraws = 0;
                _renderStatsCount = 0;
            }
            // A render of 50 ms or more logs a warning, at most once every five seconds.
            if (milliseconds >= 50 && now >= _nextSlowLogAt)
            {
                _nextSlowLogAt = now + 5f;
                PortalPreviewPlugin.DiagWarning($"[portal preview] Scene render took {milliseconds:F1} ms "
                    + $"({snapshot.MeshCount} meshes, {snapshot.GrassCount} grass; "
                    + $"submitted {snapshot.LastSubmittedDraws}, culled {snapshot.LastCulledDraws}; "
                    + $"submit/camera {snapshot.LastSubmitMs:F1}/{snapshot.LastCameraMs:F1} ms)");
            }
        }

        /// <summary>
        /// Reports the newest eye texture in reconstruction mode, otherwise the direct image, or
        /// only the requested height when neither exists.
        /// </summary>
        private string RenderedSize => Reconstruct && _eyes[_newest].Color != null
            ? $"{_eyes[_newest].Color.width}x{_eyes[_newest].Color.height}"
            : (_image != null ? $"{_image.width}x{_image.height}" : $"height {_height}");

        // Append the aperture meshes for the direct copy, with fog keywords matching the
        // scene's fog mode.
        internal static void AppendAperture(CommandBuffer draw, Mesh mesh, Matrix4x4 matrix, Material material)
            => AppendAperture(draw, mesh, null, matrix, material, null);

        internal static void AppendAperture(
            CommandBuffer draw,
            Mesh mesh,
            Mesh feather,
            Matrix4x4 matrix,
            Material material,
            Material featherMaterial,
            MaterialPropertyBlock properties = null)
        {
            // Draws the mesh and feather with each material's own surface pass, skipping empty or
            // missing meshes. The fog keywords are reset around the draws and then set to match
            // the scene's fog mode.
            draw.DisableShaderKeyword("FOG_LINEAR");
            draw.DisableShaderKeyword("FOG_EXP");
            draw.DisableShaderKeyword("FOG_EXP2");
            if (mesh != null && mesh.vertexCount > 0)
                draw.DrawMesh(mesh, matrix, material, 0,
                    PortalProjection.SurfacePass(material), properties);
            // The feather needs both a mesh and a material; the short overload passes neither.
            if (feather != null && featherMaterial != null && feather.vertexCount > 0)
                draw.DrawMesh(feather, matrix, featherMaterial, 0,
                    PortalProjection.SurfacePass(featherMaterial), properties);
            if (RenderSettings.fog)
                draw.EnableShaderKeyword(RenderSettings.fogMode == FogMode.Linear ? "FOG_LINEAR"
                    : (RenderSettings.fogMode == FogMode.Exponential ? "FOG_EXP" : "FOG_EXP2"));
        }

        public void Dispose()
        {
            // Detaches before releasing `_draw`, so the viewer's camera no longer refers to the
            // buffer being released.
            ReleaseEyeTextures();
            _eyeDepth.Release();
            if (_eyeDepthMaterial != null) Object.Destroy(_eyeDepthMaterial);
            Detach();
            _draw.Release();
            foreach (var spiral in _spirals) spiral?.Dispose();
            ReleaseImage();
            _smoke?.Dispose();
            _smoke = null;
            // Releases occlusion state tied to the hidden camera before the camera's object is
            // destroyed.
            PortalOcclusion.Release(_camera);
            Object.Destroy(_camera.gameObject);
            Object.Destroy(_material);
            Object.Destroy(_featherMaterial);
        }

        // One capture of the exit side taken from a single eye point, with its colour,
        // distance and the frustum it covers.
        private sealed class EyeCapture
        {
            /// <summary>
            /// Colour has mips and depth; distance is a matching point-sampled texture without
            /// depth.
            /// </summary>
            internal RenderTexture Color;
            internal RenderTexture Distance;
            /// <summary>
            /// Tangents (left, right, bottom, top) of the capture frustum, at unit distance from
            /// its origin.
            /// </summary>
            internal Vector4 Frustum;
            internal Matrix4x4 WorldToLocal;
            /// <summary>
            /// Point the capture was rendered from, which may sit ahead of the eye.
            /// </summary>
            internal Vector3 Origin;
            /// <summary>
            /// Eye position when the capture was taken, used to measure travel since then.
            /// </summary>
            internal Vector3 TakenAt;
            /// <summary>
            /// Exit rotation at capture time; a turn of 1° or more makes the capture stale.
            /// </summary>
            internal Quaternion Rotation;
            internal PortalSnapshot Snapshot;
            internal int LightingVersion;
            internal bool Valid;
            internal bool Ahead;
            /// <summary>
            /// Whether the capture was rendered with a fog model, so a change in fog state
            /// invalidates it.
            /// </summary>
            internal bool Fogged;

            internal void Release()
            {
                // Each texture is released and destroyed, and the reference is cleared, so a later
                // size check reallocates it.
                if (Color != null)
                {
                    Color.Release();
                    Object.Destroy(Color);
                    Color = null;
                }
                if (Distance != null)
                {
                    Distance.Release();
                    Object.Destroy(Distance);
                    Distance = null;
                }
                Valid = false;
            }
        }
    }
}
