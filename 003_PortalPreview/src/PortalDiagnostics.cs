/*
 * Renders a 1280x720 view from just in front of a portal, once from the live scene and once
 * through the frozen snapshot, and saves both as PNGs along with a difference image, region
 * statistics and a text report. CompareView drives every step. It sets up a disabled camera copied
 * from the main camera, hides the local player's renderers, and builds a water mask from renders
 * with and without the Water layer. It then draws the snapshot with the capture's water reflection
 * and backdrop fog bound, and resets those globals afterwards. Extra passes, a per-face panorama
 * check and a raycast survey of the visible renderers add to one report, which is appended to
 * view.txt and logged even when a step throws.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview;

/// <summary>
/// On-demand comparison of what the frozen portal shows with the game's current view from the
/// same point. Writes the two images and what the view contains, nothing else.
/// </summary>
internal static class PortalDiagnostics
{
    /// <summary>
    /// Every camera pass renders at this size, and Save and SaveDifference assume arrays of
    /// Width*Height pixels, which is 921,600 for 1280x720.
    /// </summary>
    private const int Width = 1280;
    private const int Height = 720;

    /// <summary>
    /// Returns without writing anything when there is no main camera. Everything created here is
    /// destroyed in the finally block, and the player's rendering flags and the active render
    /// texture are restored, so a failing pass leaves the scene as it found it.
    /// </summary>
    internal static void CompareView(string folder, PortalSnapshot snapshot, Transform portal, int frozenLayer)
    {
        Camera game = Utils.GetMainCamera();
        if (game == null) return;
        StringBuilder report = new();

        // HideAndDontSave keeps the temporary camera, target and readback texture out of the
        // hierarchy and out of scene saving, so the finally block must destroy them explicitly.
        GameObject cameraObject = new("Portal view check camera") { hideFlags = HideFlags.HideAndDontSave };
        // Half-float target and readback keep values above 1, which Measure reports as the clipped
        // (HDR) share before Display clamps them.
        RenderTexture target = new(Width, Height, 24, RenderTextureFormat.ARGBHalf) { hideFlags = HideFlags.HideAndDontSave };
        Texture2D readback = new(Width, Height, TextureFormat.RGBAHalf, false) { hideFlags = HideFlags.HideAndDontSave };
        Renderer[] playerRenderers = Player.m_localPlayer != null
            ? Player.m_localPlayer.GetComponentsInChildren<Renderer>()
            : System.Array.Empty<Renderer>();
        // Holds each player renderer's earlier forceRenderingOff value, so the finally block puts
        // back what was there rather than simply turning rendering on.
        bool[] playerHidden = new bool[playerRenderers.Length];
        // ReadBack leaves RenderTexture.active pointing at the target; this value is put back at
        // the end.
        RenderTexture savedTarget = RenderTexture.active;
        PortalCapture capture = null;
        try
        {
            target.Create();
            Camera camera = cameraObject.AddComponent<Camera>();
            // CopyFrom takes the game camera's settings, and the lines below override them:
            // disabled so it only draws on explicit Render calls, with a fixed 60-degree field of
            // view and the 16:9 aspect of the target.
            camera.CopyFrom(game);
            camera.enabled = false;
            camera.targetTexture = target;
            camera.allowHDR = true;
            camera.allowMSAA = false;
            // The real viewer camera needs depth for the fog and for refractive water to sample the scene.
            camera.depthTextureMode = DepthTextureMode.Depth;
            camera.fieldOfView = 60f;
            camera.aspect = (float)Width / Height;
            camera.clearFlags = CameraClearFlags.Skybox;
            // Clears the frozenLayer bit from the game's mask, so nothing on that layer shows in
            // any pass, live or frozen.
            camera.cullingMask = game.cullingMask & ~(1 << frozenLayer);
            // Falls back to the Wood shape when For returns null. The camera sits 0.3 units in
            // front of the shape's centre, in the portal's local frame, and looks along
            // portal.forward; a centre of (0, 1.5, 0) gives the local point (0, 1.5, 0.3).
            PortalShape shape = PortalShape.For(portal) ?? PortalShape.Wood;
            camera.transform.SetPositionAndRotation(
                portal.position + portal.rotation * (shape.Center + Vector3.forward * 0.3f),
                Quaternion.LookRotation(portal.forward));

            // The local player stays out of every render.
            for (int i = 0; i < playerRenderers.Length; i++)
            {
                playerHidden[i] = playerRenderers[i].forceRenderingOff;
                playerRenderers[i].forceRenderingOff = true;
            }
            // Fetched once and passed to every Render call, so all live passes attach the same
            // fog.
            UnityEngine.PostProcessing.FogModel gameFog = PortalFog.GameFog(game);
            // This first live pass, with water, is the reference that every later image is
            // compared against.
            Color[] liveWithWater = Render(camera, target, readback, gameFog, null);
            // The water surface is transparent, so a difference here says which pixels it fills.
            int water = LayerMask.NameToLayer("Water");
            // Stays all false when there is no Water layer or the camera does not draw it, so
            // every pixel then falls in the not-water region.
            bool[] waterCoverage = new bool[liveWithWater.Length];
            if (water >= 0 && (camera.cullingMask & (1 << water)) != 0)
            {
                int mask = camera.cullingMask;
                camera.cullingMask = mask & ~(1 << water);
                Color[] without = Render(camera, target, readback, gameFog, null);
                // Restored straight away so the later passes draw water again.
                camera.cullingMask = mask;
                for (int p = 0; p < without.Length; p++)
                {
                    // A pixel counts as water when the summed absolute RGB difference of the raw
                    // renders exceeds 0.01. For example, 0.005 + 0.004 + 0.002 = 0.011 is water,
                    // while 0.003 on each channel (0.009) is not.
                    waterCoverage[p] = Mathf.Abs(liveWithWater[p].r - without[p].r)
                                      + Mathf.Abs(liveWithWater[p].g - without[p].g)
                                      + Mathf.Abs(liveWithWater[p].b - without[p].b) > 0.01f;
                }
            }

            // Built the way the viewer builds it.
            PortalOcclusion.Disable(camera);
            // The capture may be null; SaveShownFaces then reports that portal shaders were
            // unavailable. That is why the fog binding is guarded and disposal uses the
            // null-conditional call.
            capture = PortalCapture.Build(snapshot, 512);
            // Bound only for the snapshot pass and unbound in the finally block, so a throwing
            // render does not leave the reflection bound for other portals.
            PortalView.BindWaterReflection(capture);
            // The faces carry the game's fog, so the panoramas and the live scene share one path.
            if (capture != null)
            {
                PortalSnapshot.SetBackdropFog(capture.SceneFogShape, capture.FogColor);
            }
            Color[] withSnapshot;
            try
            {
                // A non-null snapshot sends Render through snapshot.Render instead of
                // camera.Render.
                withSnapshot = Render(camera, target, readback, gameFog, snapshot);
            }
            finally
            {
                PortalView.BindWaterReflection(null);
                // The resting value an inactive portal's shaders read before the light binding runs.
                PortalSnapshot.SetBackdropFog(Vector4.zero, null);
            }

            // In linear colour space Display converts to gamma before anything is measured or
            // saved; in gamma space it only clamps.
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            report.Append($"View from {portal.position} along {portal.forward}, {Width}x{Height}, " +
                          $"colour space {QualitySettings.activeColorSpace}; " +
                          "display-encoded 0-1 means over the region: luminance, saturation (max-min)/max, " +
                          "share above 1 (HDR).\n");
            // Both images are measured with the same mask, so the live and frozen figures on each
            // row cover the same pixels.
            report.Append($"water:     live {Measure(liveWithWater, waterCoverage, true, linear)} | " +
                          $"frozen {Measure(withSnapshot, waterCoverage, true, linear)}\n");
            report.Append($"not water: live {Measure(liveWithWater, waterCoverage, false, linear)} | " +
                          $"frozen {Measure(withSnapshot, waterCoverage, false, linear)}\n");
            Save(liveWithWater, linear, Path.Combine(folder, "view-live.png"));
            Save(withSnapshot, linear, Path.Combine(folder, "view-frozen.png"));
            // Highlights where the two views differ, with the water region tinted.
            SaveDifference(liveWithWater, withSnapshot, waterCoverage, linear,
                Path.Combine(folder, "view-difference.png"));

            report.Append($"Fog live: on {RenderSettings.fog}, mode {RenderSettings.fogMode}, " +
                          $"density {RenderSettings.fogDensity:F5}, " +
                          $"start/end {RenderSettings.fogStartDistance:F0}/{RenderSettings.fogEndDistance:F0}, " +
                          $"colour {RenderSettings.fogColor}; " +
                          $"frozen: on {snapshot.FogEnabled}, shape {snapshot.FogShape}\n");
            // SaveShownFaces takes and clears the arrays PortalSnapshot recorded, so its per-face
            // comparison is only available once per recording.
            SaveShownFaces(folder, capture, linear, report);
            // The same view with shadows turned off, to see how much the shadow maps change a pixel.
            ShadowQuality savedShadows = QualitySettings.shadows;
            // This changes a global quality setting; the finally block restores it even if the
            // render throws.
            QualitySettings.shadows = ShadowQuality.Disable;
            try
            {
                Color[] liveNoShadow = Render(camera, target, readback, gameFog, null);
                Save(liveNoShadow, linear, Path.Combine(folder, "view-live-no-shadows.png"));
                report.Append($"not water, live without shadows: {Measure(liveNoShadow, waterCoverage, false, linear)}\n");
            }
            finally
            {
                QualitySettings.shadows = savedShadows;
            }
            // What the panoramas would be with the sun as their only light.
            PortalSnapshot.DiagnosticSunOnly = true;
            try
            {
                Save(Render(camera, target, readback, gameFog, snapshot), linear, Path.Combine(folder, "view-frozen-sun-only.png"));
            }
            finally
            {
                PortalSnapshot.DiagnosticSunOnly = false;
            }
            // Runs after all renders and casts physics rays from the camera's current position and
            // rotation.
            DescribeView(camera, snapshot, report);
        }
        catch (System.Exception exception)
        {
            // The failure goes into the report, which is still written below along with whatever
            // was gathered before the throw.
            report.Append($"view comparison failed: {exception}\n");
        }
        finally
        {
            // Clean-up runs whether or not a pass threw: capture, player flags, active target,
            // then the temporary objects.
            capture?.Dispose();
            for (int i = 0; i < playerRenderers.Length; i++)
            {
                // A renderer destroyed during the comparison compares equal to null and is
                // skipped.
                if (playerRenderers[i] != null) playerRenderers[i].forceRenderingOff = playerHidden[i];
            }
            RenderTexture.active = savedTarget;
            // Release frees the GPU memory before the texture object itself is destroyed.
            target.Release();
            Object.Destroy(target);
            Object.Destroy(readback);
            Object.Destroy(cameraObject);
        }

        try
        {
            // Appended rather than overwritten, so repeated comparisons into one folder accumulate
            // in view.txt while the PNGs are replaced. A failure here is only logged as a warning.
            File.AppendAllText(Path.Combine(folder, "view.txt"), report.ToString());
            PortalPreviewPlugin.Log.LogInfo($"[portal preview] View comparison written to {folder}:\n{report}");
        }
        catch (System.Exception exception)
        {
            PortalPreviewPlugin.Log.LogWarning($"[portal preview] View comparison could not be written: {exception.Message}");
        }
    }

    /// <summary>
    /// Which renderers fill the view and what the game set on them.
    /// </summary>
    private static void DescribeView(Camera camera, PortalSnapshot snapshot, StringBuilder report)
    {
        // Whatever fills a cell of a 16x9 grid, from the centre of that cell outwards.
        Dictionary<Renderer, string> found = new();
        // Excludes these layers from the rays, so rays pass through characters, hitboxes and UI
        // and report what lies behind them.
        int mask = ~LayerMask.GetMask("character", "character_trigger", "character_net", "character_ghost", "hitbox", "UI");
        // 9 rows by 16 columns gives 144 rays. Viewport y is flipped so row 0 is the top: row 0
        // maps to y = 1 - 0.5/9, about 0.944.
        for (int row = 0; row < 9; row++)
        {
            for (int column = 0; column < 16; column++)
            {
                // Rays reach at most 300 units and ignore trigger colliders.
                if (Physics.Raycast(camera.ViewportPointToRay(new Vector3((column + 0.5f) / 16f, 1f - (row + 0.5f) / 9f, 0f)),
                    out RaycastHit hit, 300f, mask, QueryTriggerInteraction.Ignore))
                {
                    // Looks for a renderer on the collider, then its parents, then its children; a
                    // collider with none of these is skipped.
                    Renderer renderer = hit.collider.GetComponent<Renderer>() ?? hit.collider.GetComponentInParent<Renderer>() ?? hit.collider.GetComponentInChildren<Renderer>();
                    if (renderer == null) continue;
                    // Cell label in percent from the left and from the top: column 3, row 4 gives
                    // 21.875 and 50, written as "22/50".
                    string cell = $"{(column + 0.5f) * 100f / 16f:F0}/{(row + 0.5f) * 100f / 9f:F0}";
                    // A renderer hit by several rays gets one entry listing all its cells.
                    found[renderer] = found.TryGetValue(renderer, out string seen) ? $"{seen} {cell}" : cell;
                }
            }
        }
        report.Append("Renderers under a 16x9 grid of rays (cells: percent from the left/from the top):\n");
        foreach (KeyValuePair<Renderer, string> entry in found)
        {
            Renderer renderer = entry.Key;
            StringBuilder line = new($"  {renderer.transform.root.name}/{renderer.name}" +
                                     $" [{LayerMask.LayerToName(renderer.gameObject.layer)}] " +
                                     $"{renderer.GetType().Name}{(renderer.isPartOfStaticBatch ? " static-batched" : "")}, " +
                                     $"copied {snapshot.Captured(renderer)}, " +
                                     $"{Vector3.Distance(camera.transform.position, renderer.bounds.center):F0} m; " +
                                     $"at {entry.Value}\n");
            // The injected probe chain and blend weights are settled for the pass; the light and
            // occlusion probes are filled while rendering, so their state now says nothing.
            List<ReflectionProbeBlendInfo> probes = new();
            renderer.GetClosestReflectionProbes(probes);
            line.Append($"    reflection probes {renderer.reflectionProbeUsage}: " +
                        (probes.Count == 0 ? "none (sky)" : string.Join(", ",
                            probes.ConvertAll(p => $"{p.probe.name} weight {p.weight:F2} intensity {p.probe.intensity:F2} {p.probe.mode}"))) +
                        $"; light probes {renderer.lightProbeUsage}\n");
            // Compares localToWorldMatrix with a matrix rebuilt from position, rotation and
            // lossyScale, keeping the largest absolute element difference. This is non-zero when
            // the hierarchy's scaling cannot be written as a single rotation and scale.
            Matrix4x4 frozen = renderer.transform.localToWorldMatrix;
            Matrix4x4 from = Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, renderer.transform.lossyScale);
            float transformDiff = 0f;
            for (int i = 0; i < 16; i++) transformDiff = Mathf.Max(transformDiff, Mathf.Abs(frozen[i] - from[i]));
            line.Append($"    transform: lossy scale {renderer.transform.lossyScale}, " +
                        $"largest matrix difference {transformDiff:F4}, determinant {frozen.determinant:F3}\n");
            // What the game set on this renderer for shared materials; a per-renderer block
            // that replaces a colour property would make the copy wrong, so list it.
            MaterialPropertyBlock block = new();
            // Only a non-empty block is listed, showing the two colour properties the copy is
            // checked against.
            renderer.GetPropertyBlock(block);
            if (!block.isEmpty)
            {
                line.Append($"    property block: _Color {(block.HasColor("_Color") ? block.GetColor("_Color").ToString() : "-")}" +
                            $", _MossColor {(block.HasColor("_MossColor") ? block.GetColor("_MossColor").ToString() : "-")}\n");
            }
            // Null material slots are skipped. CopyOf may return null, and the copy's columns then
            // read "-" and "none".
            foreach (Material source in renderer.sharedMaterials)
            {
                if (source == null) continue;
                Material copy = snapshot.CopyOf(source);
                // Prints "-" for a null material or one without the property.
                static string Colour(Material m, string property) => m != null && m.HasProperty(property) ? m.GetColor(property).ToString() : "-";
                line.Append($"    {source.name} ({source.shader.name}, keywords {string.Join(",", source.shaderKeywords)}): " +
                            $"_Color {Colour(source, "_Color")} copy {Colour(copy, "_Color")}; " +
                            $"_MossColor {Colour(source, "_MossColor")} copy {Colour(copy, "_MossColor")}; copy shader {(copy != null ? copy.shader.name : "none")}\n");
            }
            report.Append(line);
        }
        report.Append($"Environment reflection: {RenderSettings.defaultReflectionMode}, intensity {RenderSettings.reflectionIntensity:F2}, " +
                      $"custom {(RenderSettings.customReflectionTexture != null ? RenderSettings.customReflectionTexture.name : "none")}\n");
        report.Append("Copied lights:\n");
        // Null entries in the frozen light list are skipped.
        foreach (Light light in snapshot.FrozenLights)
        {
            if (light == null) continue;
            report.Append($"  {light.type} {light.name}: colour {light.color}, intensity {light.intensity:F2}, " +
                          $"range {light.range:F1}, {Vector3.Distance(camera.transform.position, light.transform.position):F0} m away\n");
        }
    }

    /// <summary>
    /// Both paths draw into camera.targetTexture, which must be the same target passed here for the
    /// readback to show that render. With a snapshot, the scene goes through snapshot.Render with
    /// deferred shading and the given fog; otherwise the camera renders live.
    /// </summary>
    internal static Color[] Render(Camera camera, RenderTexture target, Texture2D readback, UnityEngine.PostProcessing.FogModel fog, PortalSnapshot snapshot)
    {
        if (snapshot != null)
        {
            snapshot.Render(camera, RenderingPath.DeferredShading, fog, true, PortalSnapshot.RenderContent.Scene, false);
        }
        else
        {
            // The same fog the live view gets.
            CommandBuffer buffer = fog != null ? PortalFog.Attach(camera, fog, false) : null;
            try { camera.Render(); }
            finally
            {
                if (buffer != null) camera.RemoveCommandBuffer(CameraEvent.AfterImageEffectsOpaque, buffer);
            }
        }
        // The returned pixels are a fresh array, so the next pass reusing target and readback does
        // not alter them.
        return ReadBack(target, readback);
    }

    /// <summary>
    /// What was shown on the panorama's faces, each next to what the game's renderer put on
    /// the screen for the same direction. Faces 2 and 3 are saved but not compared.
    /// </summary>
    private static void SaveShownFaces(string folder, PortalCapture capture, bool linear, StringBuilder report)
    {
        if (capture == null) { report.Append("shown panorama: no capture (portal shaders unavailable)\n"); return; }
        // Faces are assumed square, with their size taken from the far panorama's width; the
        // temporary face matches its format.
        int size = capture.Far.width;
        RenderTexture face = new(size, size, 0, capture.Far.format) { hideFlags = HideFlags.HideAndDontSave };
        Texture2D readback = new(size, size, TextureFormat.RGBAHalf, false) { hideFlags = HideFlags.HideAndDontSave };
        try
        {
            face.Create();
            report.Append($"shown panorama: {size} px faces, fog shape {capture.SceneFogShape}\n");
            // Recorded by PortalSnapshot while the capture was made: the raw captured faces and
            // the game's fogged colours for the same pixels.
            Color32[][] captured = PortalSnapshot.DiagnosedCaptured;
            Color[][] scene = PortalSnapshot.DiagnosedGameFog;
            // These are the same calls that produced the file, so the pair is exact; clear the
            // fields after so a normal portal does not pay for the recording.
            PortalSnapshot.DiagnosedCaptured = null;
            PortalSnapshot.DiagnosedGameFog = null;
            double fogGap = 0, unfoggedGap = 0;
            int measured = 0;
            for (int i = 0; i < 6; i++)
            {
                // Copies slice i, mip 0, of the far panorama into a plain texture so it can be
                // read back.
                Graphics.CopyTexture(capture.Far, i, 0, face, 0, 0);
                Color[] shown = ReadBack(face, readback);
                WritePng(DisplayPixels(shown, linear), size, size, Path.Combine(folder, $"face{i}-shown.png"));
                // Faces 2 and 3 are still saved. Faces without recorded data are also skipped.
                if (i == 2 || i == 3 || captured?[i] == null || scene?[i] == null) continue;
                // The recorded faces are square, so the side length comes from the array length:
                // 65,536 pixels gives 256.
                int source = (int)System.Math.Round(System.Math.Sqrt(captured[i].Length));
                double gap = 0, unfogged = 0;
                int covered = 0;
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // Nearest-neighbour mapping with integer division. With size 512 and
                        // source 256, x = 301 reads source column 301*256/512 = 150.
                        int index = (y * source / size) * source + x * source / size;
                        // Only fully opaque captured pixels are compared.
                        if (captured[i][index].a < 255) continue;
                        Vector3 withFog = Display(scene[i][index], linear);
                        Vector3 plain = new Vector3(captured[i][index].r, captured[i][index].g, captured[i][index].b) / 255f;
                        // gap measures what the portal shows against the fogged game colour.
                        // unfogged is the baseline for the raw capture, which is in byte units and
                        // not passed through Display.
                        gap += Mean(Display(shown[y * size + x], linear) - withFog);
                        unfogged += Mean(plain - withFog);
                        covered++;
                    }
                }
                if (covered == 0) continue;
                report.Append($"face {i}: panorama pixels {covered}, mean difference from the game with its fog: " +
                              $"shown {gap / covered:F4}, as captured without fog {unfogged / covered:F4}\n");
                // Summed over faces, so the overall figure is weighted by each face's pixel count.
                fogGap += gap;
                unfoggedGap += unfogged;
                measured += covered;
            }
            if (measured > 0)
                report.Append($"panorama overall: shown {fogGap / measured:F4}, as captured without fog {unfoggedGap / measured:F4}\n");
        }
        finally
        {
            face.Release();
            Object.Destroy(face);
            Object.Destroy(readback);
        }
    }

    /// <summary>
    /// Mean absolute channel difference: (0.1, -0.2, 0.0) gives 0.1.
    /// </summary>
    private static double Mean(Vector3 difference) => (System.Math.Abs(difference.x) + System.Math.Abs(difference.y) + System.Math.Abs(difference.z)) / 3.0;

    /// <summary>
    /// ReadPixels reads from RenderTexture.active, so the target is made active first; the caller
    /// restores the earlier target. The readback texture must be at least the target's size.
    /// </summary>
    private static Color[] ReadBack(RenderTexture target, Texture2D readback)
    {
        RenderTexture.active = target;
        readback.ReadPixels(new Rect(0f, 0f, target.width, target.height), 0, 0, false);
        return readback.GetPixels();
    }

    /// <summary>
    /// What the camera shows after its own colour handling: the screen in gamma space in the
    /// project's 0-1 convention.
    /// </summary>
    internal static Vector3 Display(Color c, bool linear)
    {
        // Channels are clamped to 0-1 before conversion, so HDR values above 1 show as 1. In
        // linear space 0.5 becomes about 0.735.
        if (!linear)
        {
            return new Vector3(Mathf.Clamp01(c.r), Mathf.Clamp01(c.g), Mathf.Clamp01(c.b));
        }
        return new Vector3(Mathf.LinearToGammaSpace(Mathf.Clamp01(c.r)),
                           Mathf.LinearToGammaSpace(Mathf.Clamp01(c.g)),
                           Mathf.LinearToGammaSpace(Mathf.Clamp01(c.b)));
    }

    /// <summary>
    /// Clipping is tested on the raw values, before Display clamps them, so it counts pixels above
    /// 1.
    /// </summary>
    private static string Measure(Color[] pixels, bool[] mask, bool inside, bool linear) =>
        Statistics(pixels.Length, p => mask[p] == inside, p => Display(pixels[p], linear),
            p => pixels[p].r > 1f || pixels[p].g > 1f || pixels[p].b > 1f);

    /// <summary>
    /// Mean luminance, its spread, mean saturation and the clipped share over the included pixels.
    /// </summary>
    internal static string Statistics(int count, System.Func<int, bool> include, System.Func<int, Vector3> display, System.Func<int, bool> clipped)
    {
        int measured = 0, overRange = 0;
        double sum = 0, squares = 0, saturation = 0;
        for (int p = 0; p < count; p++)
        {
            if (!include(p)) continue;
            Vector3 c = display(p);
            // ITU-R BT.709 weights, what a screen's luminance is taken as.
            double luma = 0.2126 * c.x + 0.7152 * c.y + 0.0722 * c.z;
            float high = Mathf.Max(c.x, Mathf.Max(c.y, c.z));
            float low = Mathf.Min(c.x, Mathf.Min(c.y, c.z));
            measured++;
            sum += luma;
            squares += luma * luma;
            // Saturation is (max - min)/max, and near-black pixels count as 0; (0.8, 0.4, 0.2)
            // gives 0.75.
            saturation += high > 0.0001f ? (high - low) / high : 0f;
            if (clipped(p)) overRange++;
        }
        // Returned when the mask excludes every pixel, such as the water region when no water was
        // found.
        if (measured == 0) return "no pixels";
        double mean = sum / measured;
        // The spread is the square root of E[x²] - mean², floored at 0 against rounding below
        // zero.
        return $"lum {mean:F3} sd {System.Math.Sqrt(System.Math.Max(0, squares / measured - mean * mean)):F3}, " +
               $"sat {saturation / measured:F3}, " +
               $"clipped {100.0 * overRange / measured:F1}% ({measured} px)";
    }

    /// <summary>
    /// What the camera would put on the screen: gamma space in the project's 0-1 convention, opaque.
    /// </summary>
    internal static Color32[] DisplayPixels(Color[] pixels, bool linear)
    {
        Color32[] colors = new Color32[pixels.Length];
        for (int i = 0; i < pixels.Length; i++)
        {
            Vector3 c = Display(pixels[i], linear);
            // Alpha is forced to 1 and the Color is converted to Color32 bytes.
            colors[i] = new Color(c.x, c.y, c.z, 1f);
        }
        return colors;
    }

    internal static void WritePng(Color32[] colors, int width, int height, string path)
    {
        // The colour array must hold exactly width*height entries for SetPixels32; the texture is
        // destroyed even if encoding or writing throws.
        Texture2D image = new(width, height, TextureFormat.RGBA32, false);
        try
        {
            image.SetPixels32(colors);
            image.Apply();
            File.WriteAllBytes(path, image.EncodeToPNG());
        }
        finally
        {
            Object.Destroy(image);
        }
    }

    private static void Save(Color[] pixels, bool linear, string path) =>
        WritePng(DisplayPixels(pixels, linear), Width, Height, path);

    private static void SaveDifference(Color[] a, Color[] b, bool[] water, bool linear, string path)
    {
        Color32[] colors = new Color32[a.Length];
        for (int i = 0; i < a.Length; i++)
        {
            Vector3 d = Display(a[i], linear) - Display(b[i], linear);
            // Differences are scaled by 4 and clamped, so 0.1 shows as 0.4 and 0.25 or more shows
            // as full intensity.
            Color c = new(Mathf.Clamp01(Mathf.Abs(d.x) * 4f), Mathf.Clamp01(Mathf.Abs(d.y) * 4f), Mathf.Clamp01(Mathf.Abs(d.z) * 4f), 1f);
            // Water pixels get at least 0.15 blue, so the water region stays visible even where
            // the two views agree.
            if (water[i]) c.b = Mathf.Max(c.b, 0.15f);
            colors[i] = c;
        }
        WritePng(colors, Width, Height, path);
    }
}
