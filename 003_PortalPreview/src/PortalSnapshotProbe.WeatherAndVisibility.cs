/*
 * Runs a rendering probe for the moving weather of portal snapshots, and supplies a test rig for
 * hidden-geometry visibility. VerifyMovingWeather saves and then changes global render and portal
 * settings, builds temporary scene objects, and captures, saves, reloads and renders snapshots in
 * several states: weather off, weather on, a down-versioned archive, a baked occluder and a roof.
 * It checks each outcome with Require and writes images and metrics into the given directory, then
 * resets the overrides and restores the saved settings in a finally block.
 * VerifyWeatherArchiveReadiness changes a copy of a saved archive on disk and checks the readiness
 * test against that copy. VisibilityRig owns a camera, a render target and marker materials,
 * repaints the hidden renderers a snapshot reports, reads the rendered pixels back, and destroys
 * its objects when disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PortalPreview;

internal static partial class PortalSnapshotProbe {
    /// <summary>
    /// Static, so anything added to it persists across probe runs within one process.
    /// </summary>
    private static readonly List<string> VisibilityLines = new();

    /// <summary>
    /// The settings it changes are copied into locals before the try, so the finally block can put
    /// them back whichever Require fails. Each created object is added to owned as soon as it
    /// exists, so cleanup covers whatever was made before a failure. The static weather, time and
    /// precipitation overrides are set at several points and cleared only in the finally block.
    /// </summary>
    private static void VerifyMovingWeather(string directory) {
        List<UnityEngine.Object> owned = new();
        bool reconstruct = PortalView.Reconstruct;
        float eyeDistance = PortalView.EyeRecaptureDistance;
        bool fog = UnityEngine.RenderSettings.fog;
        UnityEngine.Color ambient = UnityEngine.RenderSettings.ambientLight;
        UnityEngine.Rendering.AmbientMode ambientMode =
            UnityEngine.RenderSettings.ambientMode;
        List<string> metrics = new() {
            $"Moving weather: {UnityEngine.SystemInfo.graphicsDeviceName}, {UnityEngine.SystemInfo.graphicsDeviceType}",
        };
        // Every capture is centred here, and the floor, wall and roof are placed relative to this
        // point.
        UnityEngine.Vector3 area = new(0f, 5500f, 0f);
        string archiveDirectory =
            System.IO.Path.Combine(directory, "weather-archive");
        // CreateDirectory also creates missing parents and does nothing if the folder exists, so
        // archives from an earlier run can still be inside it.
        System.IO.Directory.CreateDirectory(archiveDirectory);
        try {
            PortalView.Reconstruct = true;
            PortalView.EyeRecaptureDistance = 0.3f;
            // With fog off and a flat white ambient, the lighting stays the same between shots, so
            // pixel differences come from the weather being tested.
            UnityEngine.RenderSettings.fog = false;
            UnityEngine.RenderSettings.ambientMode =
                UnityEngine.Rendering.AmbientMode.Flat;
            UnityEngine.RenderSettings.ambientLight = UnityEngine.Color.white;
            UnityEngine.Shader shader = PortalProjection.FindShader("Standard");
            Require(shader != null && PortalShaders.Available,
                    "weather probe shaders available");
            List<string> summaries = new();
            // With no EnvMan instance the summary list stays empty, and an empty file is still
            // written.
            if (EnvMan.instance != null) {
                foreach (EnvSetup setup in EnvMan.instance.m_environments) {
                    if (setup == null) continue;
                    // A null particle-system array prints as an empty root list, and null entries
                    // print as "null".
                    summaries.Add($"{setup.m_name}: {PortalSnapshot.Precipitation(setup)}; roots={string.Join(", ", (setup.m_psystems ?? Array.Empty<UnityEngine.GameObject>()).Select(root => root != null ? root.name : "null"))}");
                }
            }
            System.IO.File.WriteAllLines(
                System.IO.Path.Combine(directory, "weather-environments.txt"),
                summaries);
            // This dark material is reused by the floor and the roof, and it is copied for the
            // wall.
            UnityEngine.Material roofMaterial = new(shader);
            owned.Add(roofMaterial);
            roofMaterial.SetColor("_Color", new UnityEngine.Color(0.08f, 0.1f, 0.12f, 1f));
            UnityEngine.GameObject floor =
                UnityEngine.GameObject.CreatePrimitive(
                    UnityEngine.PrimitiveType.Cube);
            owned.Add(floor);
            // A slab 60 by 60 wide and one unit thick, 18 units along +z from area; it is the only
            // occluder in the first captures.
            floor.transform.position = area + new UnityEngine.Vector3(0f, 0f, 18f);
            floor.transform.localScale = new UnityEngine.Vector3(60f, 60f, 1f);
            floor.GetComponent<UnityEngine.Renderer>().sharedMaterial =
                roofMaterial;
            // Pushes the new transform to physics at once, so physics queries made before the next
            // simulation step see the slab at its new place.
            UnityEngine.Physics.SyncTransforms();
            UnityEngine.Renderer[] thinRoof = new[] {
                floor.GetComponent<UnityEngine.Renderer>(),
            };
            UnityEngine.GameObject entryRoot = new("Weather probe entry");
            owned.Add(entryRoot);
            // The portal entry sits 80 units along x from area, at the same height.
            entryRoot.transform.position = new UnityEngine.Vector3(80f, 5500f, 0f);
            UnityEngine.GameObject viewerRoot = new("Weather probe viewer");
            owned.Add(viewerRoot);
            UnityEngine.Camera viewer = viewerRoot.AddComponent<UnityEngine.Camera>();
            // A disabled camera renders only when code calls it. With a culling mask of 0 it draws
            // no scene layers itself.
            viewer.enabled = false;
            viewer.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
            viewer.backgroundColor = UnityEngine.Color.black;
            viewer.cullingMask = 0;
            viewer.allowHDR = true;
            viewer.allowMSAA = false;
            viewer.renderingPath = UnityEngine.RenderingPath.Forward;
            viewer.fieldOfView = 60f;
            viewer.nearClipPlane = 0.05f;
            // The viewer stands 2.5 units along +z from the entry at portal centre height and
            // looks back at the portal centre.
            viewer.transform.position = entryRoot.transform.position +
                new UnityEngine.Vector3(
                    0f,
                    PortalShape.Wood.CenterHeight,
                    2.5f);
            viewer.transform.LookAt(
                entryRoot.transform.position +
                UnityEngine.Vector3.up * PortalShape.Wood.CenterHeight);
            // Half-float HDR colour with a 24-bit depth buffer, matching allowHDR above.
            UnityEngine.RenderTexture target = new(
                1280,
                720,
                24,
                UnityEngine.RenderTextureFormat.ARGBHalf);
            target.Create();
            owned.Add(target);
            viewer.targetTexture = target;
            // One-pixel texture passed to each Time call.
            UnityEngine.Texture2D read = new(1, 1, UnityEngine.TextureFormat.RGBA32, false);
            owned.Add(read);
            string dryPath =
                PortalSnapshot.ArchivePath(archiveDirectory, "open");
            // The "open" archive is written only later in this method, so a file here comes from
            // an earlier run. Reloading it checks that weather data survives across processes.
            if (System.IO.File.Exists(dryPath)) {
                using PortalSnapshot prior = PortalSnapshot.Load(
                    archiveDirectory, "open", "exit", 30);
                Require(prior.HasWeatherData,
                        "weather data from the prior process reloads");
            }
            // Forced off, so this capture must carry no roof map, and its archive must fail the
            // weather-required readiness check.
            PortalSnapshot.MovingWeatherOverride = false;
            using (PortalSnapshot off = PortalSnapshot.Capture(
                       area, UnityEngine.Quaternion.identity, 40f, 30,
                       thinRoof, Array.Empty<UnityEngine.Light>())) {
                Require(!off.HasWeatherData,
                        "weather off does not capture a roof map");
                off.Save(archiveDirectory, "off", "exit");
                VerifyWeatherArchiveReadiness(
                    archiveDirectory, "off", false);
                using PortalSnapshot loadedOff = PortalSnapshot.Load(
                    archiveDirectory, "off", "exit", 30);
                Require(!loadedOff.HasWeatherData,
                        "off archive retains absent weather data");
            }
            // The saved off archive is rewritten in memory to look older. The Int32 after its
            // leading string is read and overwritten with 15. The file is then cut short by 10
            // bytes, plus 4 more when the value read was 23 or higher. For example, a value of 23
            // gives a 14-byte cut, and 22 gives a 10-byte cut.
            byte[] onMarker = System.IO.File.ReadAllBytes(
                PortalSnapshot.ArchivePath(archiveDirectory, "off"));
            int onContentOffset;
            using (MemoryStream onStream = new(onMarker))
            using (BinaryReader onReader = new(onStream)) {
                // ReadString consumes the length-prefixed string, so Position then points at the
                // Int32 that is overwritten.
                onReader.ReadString();
                long onOffset = onStream.Position;
                onContentOffset = onReader.ReadInt32();
                Array.Copy(BitConverter.GetBytes(15), 0,
                           onMarker, onOffset, sizeof(int));
            }
            Array.Resize(ref onMarker,
                         onMarker.Length - 10 -
                         (onContentOffset >= 23 ? sizeof(int) : 0));
            System.IO.File.WriteAllBytes(
                PortalSnapshot.ArchivePath(archiveDirectory, "off"), onMarker);
            // With current set to false, both readiness checks must now report the archive as not
            // current.
            VerifyWeatherArchiveReadiness(
                archiveDirectory, "off", false, false);
            using (PortalSnapshot legacy = PortalSnapshot.Load(
                       archiveDirectory, "off", "exit", 30)) {
                Require(!legacy.HasWeatherData && legacy.IsLegacyArchive,
                        "v15 stays readable and is recaptured on the next visit");
            }
            // From here, captures must include the roof map used for moving weather.
            PortalSnapshot.MovingWeatherOverride = true;
            using (PortalSnapshot on = PortalSnapshot.Capture(
                       area, UnityEngine.Quaternion.identity, 40f, 30,
                       thinRoof, Array.Empty<UnityEngine.Light>())) {
                Require(on.HasWeatherData,
                        "weather on captures roof map");
                // Saved under "open", the id that the start of the next run looks for.
                on.Save(archiveDirectory, "open", "exit");
                VerifyWeatherArchiveReadiness(
                    archiveDirectory, "open", true);
            }
            using (PortalSnapshot loaded = PortalSnapshot.Load(
                       archiveDirectory, "open", "exit", 30))
            using (PortalView texture = new(512)) {
                texture.Progress = 1f;
                Require(loaded.HasWeatherData,
                        "roof map survives prepared archive load");
                // Applies the weather override to the loaded snapshot. The capture built
                // afterwards must record that the baked precipitation is suppressed.
                loaded.UpdateMovingWeather();
                loaded.ImageCapture = PortalCapture.Build(loaded, 256);
                Require(loaded.ImageCapture.PrecipitationSuppressed,
                        "cube records precipitation suppression");
                // No precipitation, so dry is the weather-free reference frame that both modes are
                // compared with.
                PortalSnapshot.PrecipitationOverride =
                    PortalPrecipitation.None;
                UnityEngine.Color32[] dry = Shoot(
                    viewer, target, texture, entryRoot.transform,
                    loaded, true, 0.3f, true);
                Save(target,
                     System.IO.Path.Combine(directory, "weather-dry.png"));
                // Shoot has just rendered from this eye position, so a request from the same place
                // must not be pending.
                texture.RequestRefresh(viewer, entryRoot.transform, loaded, true);
                Require(!texture.RefreshRequest.Pending,
                        "stationary view does not request another scene capture");
                int refreshesBeforeWeather;
                // The second view has never captured an eye, so its request is pending while the
                // first view's is not. Select must pick index 1. Each view renders with true only
                // if it was selected, and the total eye-capture count must rise by exactly one.
                using (PortalView other = new(512)) {
                    other.Progress = 1f;
                    other.RequestRefresh(viewer, entryRoot.transform, loaded, true);
                    int selected = PortalRefreshScheduler.Select(
                        new[] {
                            texture.RefreshRequest,
                            other.RefreshRequest,
                        }, UnityEngine.Time.frameCount);
                    Require(selected == 1,
                            "idle view leaves its update slot to the missing eye capture");
                    int total = texture.EyeCaptureCount +
                                other.EyeCaptureCount;
                    texture.Render(viewer, entryRoot.transform, loaded, selected == 0);
                    other.Render(viewer, entryRoot.transform, loaded, selected == 1);
                    Require(texture.EyeCaptureCount +
                                other.EyeCaptureCount ==
                            total + 1,
                            "scheduler refreshes exactly one of two views");
                    texture.Detach();
                    other.Detach();
                }
                // Baseline for proving that the rain and snow shots below trigger no new eye
                // capture.
                refreshesBeforeWeather = texture.EyeCaptureCount;
                foreach (PortalPrecipitation mode in new[] {
                    PortalPrecipitation.Rain,
                    PortalPrecipitation.Snow,
                }) {
                    PortalSnapshot.PrecipitationOverride = mode;
                    // The weather time is pinned and then moved by 0.23. The first shot must
                    // differ from dry, so the precipitation shows. The second must differ from the
                    // first, so it animates with time.
                    PortalSnapshot.WeatherTimeOverride = 10f;
                    UnityEngine.Color32[] first = Shoot(
                        viewer, target, texture, entryRoot.transform, loaded,
                        true, 0.3f, true);
                    Save(target,
                         System.IO.Path.Combine(
                             directory, $"weather-{mode}-first.png"));
                    PortalSnapshot.WeatherTimeOverride = 10.23f;
                    UnityEngine.Color32[] second = Shoot(
                        viewer, target, texture, entryRoot.transform, loaded,
                        true, 0.3f, true);
                    Save(target,
                         System.IO.Path.Combine(
                             directory, $"weather-{mode}-second.png"));
                    double full = Difference(dry, first);
                    double partial = Difference(first, second);
                    metrics.Add($"{mode}: visible difference {full:F7}, time difference {partial:F7}");
                    Require(full > 1.0/100000 && partial > 1.0/100000,
                            $"{mode} is visible and moves");
                }
                Require(texture.EyeCaptureCount ==
                            refreshesBeforeWeather,
                        "weather animation adds zero scene renders");
                metrics.Add(
                    "Additional scene renders for rain/snow animation: " +
                    $"{texture.EyeCaptureCount - refreshesBeforeWeather}");
                // Moving 1.2 units is more than the 0.3 EyeRecaptureDistance set above, so a
                // refresh must be requested.
                viewer.transform.position += UnityEngine.Vector3.right * 1.2f;
                texture.RequestRefresh(viewer, entryRoot.transform, loaded, true);
                Require(texture.RefreshRequest.Pending,
                        "moved eye requests a scene refresh");
                viewer.transform.position -= UnityEngine.Vector3.right * 1.2f;
                // The eye is back at the captured position and the last argument is false, so no
                // request may be pending.
                texture.RequestRefresh(viewer, entryRoot.transform, loaded, false);
                Require(!texture.RefreshRequest.Pending,
                        "ineligible view does not request refresh");
                // A warm-up run of 4 draws, whose time is not recorded.
                Time(viewer, target, read, texture, entryRoot.transform,
                     loaded, true, 0.3f, 4, UnityEngine.Vector3.zero, true);
                List<double> offTimes = new();
                List<double> snowTimes = new();
                // Even pairs time None first, and odd pairs time Snow first, so both orders are
                // sampled. The Add calls below swap the results back. For example, in pair 1
                // offTime holds the Snow timing, so snowTime goes into offTimes.
                for (int pair = 0; pair < 6; pair++) {
                    PortalSnapshot.PrecipitationOverride =
                        pair % 2 == 0
                            ? PortalPrecipitation.None
                            : PortalPrecipitation.Snow;
                    double offTime = Time(
                        viewer, target, read, texture, entryRoot.transform,
                        loaded, true, 0.3f, 24, UnityEngine.Vector3.zero, true);
                    PortalSnapshot.PrecipitationOverride =
                        pair % 2 == 0
                            ? PortalPrecipitation.Snow
                            : PortalPrecipitation.None;
                    double snowTime = Time(
                        viewer, target, read, texture, entryRoot.transform,
                        loaded, true, 0.3f, 24, UnityEngine.Vector3.zero, true);
                    offTimes.Add(pair % 2 == 0 ? offTime : snowTime);
                    snowTimes.Add(pair % 2 == 0 ? snowTime : offTime);
                }
                offTimes.Sort();
                snowTimes.Sort();
                // Each list has six sorted samples, so the median is the mean of the third and
                // fourth.
                double off = (offTimes[2] + offTimes[3]) / 2;
                double snow = (snowTimes[2] + snowTimes[3]) / 2;
                metrics.Add($"1280x720, one large aperture, 6 x 24 synchronized draws: median off {off:F3} ms, snow {snow:F3} ms, difference {snow - off:F3} ms.");
                // LightingVersion changes on each invalidation. Disabling the weather must bump it
                // by exactly one, and repeating the update with the same setting must leave it
                // alone.
                int weatherVersion = loaded.LightingVersion;
                PortalSnapshot.MovingWeatherOverride = false;
                loaded.UpdateMovingWeather();
                Require(!loaded.SuppressPrecipitation &&
                            loaded.LightingVersion == weatherVersion + 1,
                        "disabling restores baked weather through one invalidation");
                loaded.UpdateMovingWeather();
                Require(loaded.LightingVersion == weatherVersion + 1,
                        "stationary setting does not invalidate again");
            }
            // A red panel 2 by 3 and 0.1 thick, 5 units ahead of area at portal centre height. It
            // is captured into the "baked" archive.
            UnityEngine.GameObject wall =
                UnityEngine.GameObject.CreatePrimitive(
                    UnityEngine.PrimitiveType.Cube);
            owned.Add(wall);
            wall.transform.position = area +
                new UnityEngine.Vector3(0f, PortalShape.Wood.CenterHeight, 5f);
            wall.transform.localScale = new UnityEngine.Vector3(2.0f, 3.0f, 0.1f);
            // Instantiate makes a new mesh, so renaming it leaves the built-in cube mesh shared by
            // other primitives untouched. The copy is owned, so it gets destroyed.
            UnityEngine.Mesh wallMesh = UnityEngine.Object.Instantiate(
                wall.GetComponent<UnityEngine.MeshFilter>().sharedMesh);
            owned.Add(wallMesh);
            wallMesh.name = "Frozen portal precipitation: probe";
            wall.GetComponent<UnityEngine.MeshFilter>().sharedMesh = wallMesh;
            UnityEngine.Material wallMaterial = new(roofMaterial);
            owned.Add(wallMaterial);
            wallMaterial.color = UnityEngine.Color.red;
            wall.GetComponent<UnityEngine.Renderer>().sharedMaterial = wallMaterial;
            UnityEngine.Renderer[] withCube = new[] {
                floor.GetComponent<UnityEngine.Renderer>(),
                wall.GetComponent<UnityEngine.Renderer>(),
            };
            PortalSnapshot.MovingWeatherOverride = true;
            using (PortalSnapshot capture = PortalSnapshot.Capture(
                       area, UnityEngine.Quaternion.identity, 40f, 30,
                       withCube, Array.Empty<UnityEngine.Light>())) {
                capture.Save(archiveDirectory, "baked", "exit");
            }
            // Hidden from the live scene, so only the snapshot's stored copy can appear in the
            // renders below.
            wall.SetActive(false);
            // Runs the same checks for both load paths, first unprepared and then prepared.
            foreach (bool prepared in new[] { false, true }) {
            using (PortalSnapshot baked = PortalSnapshot.Load(
                       archiveDirectory, "baked", "exit", 30, prepared)) {
                // Only layer 30 is drawn for these direct snapshot renders. The mask is set back
                // to 0 at the end of each iteration.
                viewer.cullingMask = 1 << 30;
                UnityEngine.Vector3 priorViewerPosition =
                    viewer.transform.position;
                UnityEngine.Quaternion priorViewerRotation =
                    viewer.transform.rotation;
                // Placed at area, at portal centre height and facing +z, so the wall (5 units
                // ahead) is in front of the floor slab (18 units ahead).
                viewer.transform.SetPositionAndRotation(
                    area + UnityEngine.Vector3.up *
                          PortalShape.Wood.CenterHeight,
                    UnityEngine.Quaternion.identity);
                baked.Render(
                    viewer, UnityEngine.RenderingPath.Forward,
                    null, true, PortalSnapshot.RenderContent.Scene, false);
                UnityEngine.Color32[] noWeather = Save(
                    target,
                    System.IO.Path.Combine(
                        directory, $"weather-baked-{prepared}.png"));
                // The weather override is true here, so the update turns suppression on and the
                // image must change by more than 0.01.
                baked.UpdateMovingWeather();
                baked.Render(
                    viewer, UnityEngine.RenderingPath.Forward,
                    null, true, PortalSnapshot.RenderContent.Scene, false);
                UnityEngine.Color32[] active = Save(
                    target,
                    System.IO.Path.Combine(
                        directory, $"weather-suppressed-{prepared}.png"));
                Require(Difference(noWeather, active) > 0.01,
                        $"baked precipitation is suppressed, prepared={prepared}");
                // Turning weather off must give back the first image within 1e-5.
                PortalSnapshot.MovingWeatherOverride = false;
                baked.UpdateMovingWeather();
                baked.Render(
                    viewer, UnityEngine.RenderingPath.Forward,
                    null, true, PortalSnapshot.RenderContent.Scene, false);
                UnityEngine.Color32[] restored = Save(
                    target,
                    System.IO.Path.Combine(
                        directory, $"weather-restored-{prepared}.png"));
                Require(Difference(noWeather, restored) < 1f/100000,
                        $"baked precipitation returns after disabling, prepared={prepared}");
                // Puts back the override, the mask and the viewer pose, so the next iteration and
                // the roof section start from the same state.
                PortalSnapshot.MovingWeatherOverride = true;
                viewer.cullingMask = 0;
                viewer.transform.SetPositionAndRotation(
                    priorViewerPosition, priorViewerRotation);
            }
            }
            UnityEngine.GameObject roof =
                UnityEngine.GameObject.CreatePrimitive(
                    UnityEngine.PrimitiveType.Cube);
            owned.Add(roof);
            // A 60 by 60 roof, 8 units above area, one unit thick, covering the captured region.
            roof.transform.position = area + UnityEngine.Vector3.up * 8f;
            roof.transform.localScale = new UnityEngine.Vector3(60f, 1f, 60f);
            roof.GetComponent<UnityEngine.Renderer>().sharedMaterial =
                roofMaterial;
            UnityEngine.Physics.SyncTransforms();
            UnityEngine.Renderer[] withRoof = new[] {
                floor.GetComponent<UnityEngine.Renderer>(),
                roof.GetComponent<UnityEngine.Renderer>(),
            };
            PortalSnapshot.MovingWeatherOverride = true;
            using (PortalSnapshot capture = PortalSnapshot.Capture(
                       area, UnityEngine.Quaternion.identity, 40f, 30,
                       withRoof, Array.Empty<UnityEngine.Light>())) {
            using (PortalView texture = new(512)) {
                capture.Save(archiveDirectory, "roof", "exit");
                // Same order as the loaded path: prepare, apply weather, then build the image
                // capture. This snapshot is saved but rendered without reloading.
                capture.PrepareForRender();
                capture.UpdateMovingWeather();
                capture.ImageCapture = PortalCapture.Build(capture, 256);
                texture.Progress = 1f;
                PortalSnapshot.PrecipitationOverride =
                    PortalPrecipitation.None;
                UnityEngine.Color32[] dry = Shoot(
                    viewer, target, texture, entryRoot.transform, capture,
                    true, 0.3f, true);
                Save(target,
                     System.IO.Path.Combine(directory,
                                            "weather-roof-dry.png"));
                foreach (PortalPrecipitation mode in new[] {
                    PortalPrecipitation.Rain,
                    PortalPrecipitation.Snow,
                }) {
                    PortalSnapshot.PrecipitationOverride = mode;
                    UnityEngine.Color32[] under = Shoot(
                        viewer, target, texture, entryRoot.transform, capture,
                        true, 0.3f, true);
                    Save(target,
                         System.IO.Path.Combine(
                             directory, $"weather-roof-{mode}.png"));
                    double hidden = Difference(dry, under);
                    metrics.Add($"{mode} below roof: {hidden:F7}");
                    // Under the roof, rain and snow must leave the image equal to dry within 1e-5.
                    Require(hidden < 1.0/100000,
                            $"{mode} stays above a roof");
                }
            }
            }
            File.WriteAllLines(
                System.IO.Path.Combine(directory, "weather-metrics.txt"),
                metrics);
        } finally {
            // The overrides go back to null, not to values read earlier. The other settings get
            // their saved values.
            PortalSnapshot.MovingWeatherOverride = null;
            PortalSnapshot.WeatherTimeOverride = null;
            PortalSnapshot.PrecipitationOverride = null;
            PortalView.Reconstruct = reconstruct;
            PortalView.EyeRecaptureDistance = eyeDistance;
            UnityEngine.RenderSettings.fog = fog;
            UnityEngine.RenderSettings.ambientLight = ambient;
            UnityEngine.RenderSettings.ambientMode = ambientMode;
            // GameObjects are deactivated first, and render textures release their GPU memory.
            // Destroy takes effect at the end of the frame.
            foreach (UnityEngine.Object item in owned) {
                if (item is UnityEngine.GameObject gameObject)
                    gameObject.SetActive(false);
                if (item is UnityEngine.RenderTexture renderTexture)
                    renderTexture.Release();
                UnityEngine.Object.Destroy(item);
            }
            // If the try block stopped before writing metrics, the lines gathered so far are
            // written here. An existing file is left as it is.
            if (!System.IO.File.Exists(
                    System.IO.Path.Combine(directory, "weather-metrics.txt"))) {
                System.IO.File.WriteAllLines(
                    System.IO.Path.Combine(directory, "weather-metrics.txt"),
                    metrics);
            }
        }
    }

    /// <summary>
    /// Reads the archive's bytes. It skips a string, an Int32 and three strings, then overwrites
    /// the four bytes that start one Int32 further on with the bytes of 0f. Only the copy in
    /// weather-readiness.portal is changed. IsCurrentArchive must return current when weather is
    /// not required, and expected &amp;&amp; current when it is. For example, the off archive gives
    /// true and false, a weather archive gives true and true, and the patched archive gives false
    /// and false.
    /// </summary>
    private static void VerifyWeatherArchiveReadiness(
        string directory, string id, bool expected,
        bool current = true) {
        byte[] bytes = System.IO.File.ReadAllBytes(
            PortalSnapshot.ArchivePath(directory, id));
        // The reader wraps bytes itself, but it is finished reading before Array.Copy changes the
        // buffer.
        using (BinaryReader reader = new(new MemoryStream(bytes))) {
            reader.ReadString();
            reader.ReadInt32();
            reader.ReadString();
            reader.ReadString();
            reader.ReadString();
            Array.Copy(BitConverter.GetBytes(0f), 0,
                       bytes, reader.BaseStream.Position + sizeof(int),
                       sizeof(int));
        }
        string path = System.IO.Path.Combine(
            directory, "weather-readiness.portal");
        System.IO.File.WriteAllBytes(path, bytes);
        Require(PortalSnapshot.IsCurrentArchive(path, id, false) == current,
                current
                    ? "weather data is optional with weather off"
                    : "an archive older than the current content is recaptured");
        Require(PortalSnapshot.IsCurrentArchive(path, id, true) ==
                    (expected && current),
                "weather readiness is checked from disk without loading a scene");
    }

    /// <summary>
    /// A disposable rig for visibility probes. Callers render into Target through Camera, repaint
    /// hidden renderers with MarkHidden, and read the frame back with Pixels.
    /// </summary>
    private sealed class VisibilityRig : IDisposable {
        internal readonly UnityEngine.Camera Camera;
        internal readonly UnityEngine.RenderTexture Target;
        internal readonly UnityEngine.Texture2D Read;
        internal readonly UnityEngine.Texture2D Pixel;
        internal readonly UnityEngine.Material Mark;
        internal readonly UnityEngine.Material MarkGrass;
        private readonly List<UnityEngine.Object> _owned = new();
        internal readonly List<string> Near = new();
        /// <summary>
        /// One entry for each repainted renderer: a label, its world-space bounds and the shades
        /// flag passed by the snapshot.
        /// </summary>
        internal readonly List<(string Name, UnityEngine.Bounds Bounds, bool Shades)> Hidden = new();

        internal VisibilityRig() {
            UnityEngine.GameObject cameraRoot = new("Visibility probe camera");
            _owned.Add(cameraRoot);
            Camera = cameraRoot.AddComponent<UnityEngine.Camera>();
            Camera.enabled = false;
            Camera.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
            // A dark blue background that stands apart from the magenta and cyan marks.
            Camera.backgroundColor = new UnityEngine.Color(0.03f, 0.05f, 0.08f);
            Camera.allowHDR = false;
            Camera.allowMSAA = false;
            // With occlusion culling off, Unity's occlusion data cannot drop renderers from the
            // frame.
            Camera.useOcclusionCulling = false;
            // Read has the same size as Target, so Pixels copies the whole frame.
            Target = new UnityEngine.RenderTexture(
                480, 320, 24, UnityEngine.RenderTextureFormat.ARGB32);
            Target.Create();
            _owned.Add(Target);
            Camera.targetTexture = Target;
            Read = new UnityEngine.Texture2D(
                480, 320, UnityEngine.TextureFormat.RGBA32, false);
            _owned.Add(Read);
            Pixel = new UnityEngine.Texture2D(
                1, 1, UnityEngine.TextureFormat.RGBA32, false);
            _owned.Add(Pixel);
            UnityEngine.Shader shader = PortalProjection.FindShader("Standard");
            Require(shader != null, "visibility Standard shader");
            // Black albedo with magenta emission, and gloss, specular, reflections and GI all off,
            // so marked surfaces show mainly the emission colour.
            Mark = new UnityEngine.Material(shader) {
                color = UnityEngine.Color.black,
                enableInstancing = true,
                name = "Visibility leak mark",
            };
            Mark.EnableKeyword("_EMISSION");
            Mark.SetColor("_EmissionColor", new UnityEngine.Color(1f, 0f, 1f));
            Mark.SetFloat("_Glossiness", 0f);
            Mark.SetFloat("_Metallic", 0f);
            Mark.SetFloat("_SpecularHighlights", 0f);
            Mark.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            Mark.SetFloat("_GlossyReflections", 0f);
            Mark.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
            Mark.globalIlluminationFlags =
                UnityEngine.MaterialGlobalIlluminationFlags.None;
            // Copies Mark's settings with a cyan emission, and it is passed separately to
            // SkipHiddenGeometry.
            MarkGrass = new UnityEngine.Material(Mark) {
                enableInstancing = true,
                name = "Visibility leak mark (instances)",
            };
            MarkGrass.SetColor("_EmissionColor", new UnityEngine.Color(0f, 1f, 1f));
            _owned.Add(Mark);
            _owned.Add(MarkGrass);
        }

        /// <summary>
        /// SkipHiddenGeometry calls back once for each hidden MeshRenderer. The callback records
        /// the renderer's world bounds, lists it in Near when it is close, and repaints all its
        /// slots with Mark. The renderer needs a MeshFilter for the bounds step.
        /// </summary>
        internal void MarkHidden(PortalSnapshot snapshot) {
            snapshot.SkipHiddenGeometry(
                HiddenGeometryMode.On,
                (UnityEngine.MeshRenderer renderer, bool shades) => {
                    UnityEngine.Mesh mesh =
                        renderer.GetComponent<UnityEngine.MeshFilter>().sharedMesh;
                    UnityEngine.Vector3 centre =
                        renderer.transform.TransformPoint(mesh.bounds.center);
                    // Starts as zero-size bounds at the world centre. Each of the 8 local corners
                    // is then transformed and encapsulated, which keeps rotation and scale
                    // correct.
                    UnityEngine.Bounds bounds = new(centre, UnityEngine.Vector3.zero);
                    // Bits 0, 1 and 2 of corner choose the x, y and z sign. For example, corner 5
                    // (binary 101) gives (+1, -1, +1).
                    for (int corner = 0; corner < 8; corner++) {
                        bounds.Encapsulate(renderer.transform.TransformPoint(
                            mesh.bounds.center +
                            UnityEngine.Vector3.Scale(
                                mesh.bounds.extents,
                                new UnityEngine.Vector3(
                                    (corner & 1) == 0 ? -1 : 1,
                                    (corner & 2) == 0 ? -1 : 1,
                                    (corner & 4) == 0 ? -1 : 1))));
                    }
                    // The null-conditional operators give an empty shader name when the first slot
                    // or its shader is null.
                    string label =
                        $"{renderer.name} [{renderer.sharedMaterials[0]?.shader?.name}]";
                    Hidden.Add((label, bounds, shades));
                    // Checks against a point 0.5 units along the snapshot's local up from its
                    // position. A squared distance under 4 means within 2 units, and Near keeps at
                    // most 12 entries.
                    if (bounds.SqrDistance(
                            snapshot.Position +
                            snapshot.Rotation * new UnityEngine.Vector3(0f, 0.5f, 0f)) < 4f &&
                        Near.Count < 12) {
                        Near.Add(label + " centre(local) " +
                                 $"{UnityEngine.Quaternion.Inverse(snapshot.Rotation) * (centre - snapshot.Position):F2} world size {bounds.size:F2} shades {shades}");
                    }
                    // Keeps the original slot count, so every submesh draws with Mark.
                    UnityEngine.Material[] marks =
                        new UnityEngine.Material[renderer.sharedMaterials.Length];
                    for (int index = 0; index < marks.Length; index++)
                        marks[index] = Mark;
                    renderer.sharedMaterials = marks;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Clears the whole-renderer property block and each per-slot block, so
                    // leftover overrides cannot tint the mark.
                    renderer.SetPropertyBlock(null);
                    for (int index = 0; index < marks.Length; index++)
                        renderer.SetPropertyBlock(null, index);
                },
                MarkGrass);
        }

        /// <summary>
        /// Call this after rendering into Target. It swaps the active render texture only for the
        /// read and then puts the previous one back.
        /// </summary>
        internal UnityEngine.Color32[] Pixels() {
            UnityEngine.RenderTexture previous = UnityEngine.RenderTexture.active;
            UnityEngine.RenderTexture.active = Target;
            Read.ReadPixels(
                new UnityEngine.Rect(0f, 0f, Target.width, Target.height),
                0, 0, false);
            UnityEngine.RenderTexture.active = previous;
            return Read.GetPixels32();
        }

        /// <summary>
        /// DestroyImmediate frees the objects at once, and Unity's null check skips any that were
        /// already destroyed.
        /// </summary>
        public void Dispose() {
            foreach (UnityEngine.Object item in _owned) {
                if (item != null)
                    UnityEngine.Object.DestroyImmediate(item);
            }
        }
    }
}
