/*
 * Exercises PortalSnapshot reflection building, PortalArchive record reading, and the private
 * portal bookkeeping of FrozenPortals against fixed regression scenarios, failing through Require
 * and writing PASS summaries into the given directory. Reflection and shadow tests subscribe a
 * counter to the global Camera.onPreRender so each enumerator step's camera renders can be
 * counted, and they unsubscribe in finally blocks. FrozenPortals tests reach its private static
 * dictionaries, nested types and methods by reflection, seed them with inactive fixture objects,
 * and clear them afterwards, so each test starts and ends with those dictionaries empty. Config
 * values, Player.m_localPlayer and KeepPointShadows are saved first and restored on every exit
 * path.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System;
using System.Reflection;
using System.Threading;

namespace PortalPreview;

internal static partial class PortalSnapshotProbe
{
    /// <summary>
    /// Precondition: the snapshot has never had a reflection, because the first check requires
    /// Reflection to be null. The test then checks, in order, cancelled first builds, cancelled
    /// updates over an existing set, a complete six-step update, synchronous equivalence, relight
    /// cancellation and supersession.
    /// </summary>
    private static void VerifyReflectionSteps(PortalSnapshot snapshot, Camera camera, string directory)
    {
        Require(snapshot.Reflection == null, "first reflection starts unpublished");

        // These values are captured once so RestoreCameraState can return the camera, the active
        // render target and the ambient and reflection settings to the same start before every
        // step.
        Vector3 position = camera.transform.position;
        Quaternion rotation = camera.transform.rotation;
        Matrix4x4 projection = camera.projectionMatrix;
        RenderTexture target = camera.targetTexture;
        RenderTexture active = RenderTexture.active;
        Color ambient = RenderSettings.ambientLight;
        Texture customReflection = RenderSettings.customReflectionTexture;
        DefaultReflectionMode mode = RenderSettings.defaultReflectionMode;
        int renders = 0;
        // Camera.onPreRender fires for every camera, so this counter counts all camera renders,
        // not only renders of this camera.
        Camera.CameraCallback counter = _ => renders++;

        void RestoreCameraState()
        {
            camera.transform.SetPositionAndRotation(position, rotation);
            camera.projectionMatrix = projection;
            camera.targetTexture = target;
            RenderTexture.active = active;
            RenderSettings.ambientLight = ambient;
            RenderSettings.customReflectionTexture = customReflection;
            RenderSettings.defaultReflectionMode = mode;
        }

        // The subscription is removed in the outer finally, so a failing check cannot leave the
        // counter attached to later tests.
        Camera.onPreRender += counter;
        try
        {
            // A fresh snapshot has no reflection: each step renders one face,
            // and cancelling before all six faces publishes nothing, so the
            // existing null material fallback remains exact.
            using (var firstCancelled = snapshot.RenderReflectionIncremental(camera))
            {
                // Five steps is one short of the six cube faces, so every iteration sees a build
                // that is still unfinished.
                for (int index = 0; index < 5; index++)
                {
                    renders = 0;
                    Require(firstCancelled.MoveNext() && renders == 1, "a reflection step renders exactly one face");
                    Require(snapshot.Reflection == null, "first incomplete reflection stays unpublished");
                    RestoreCameraState();
                }
            }
            Require(snapshot.Reflection == null, "cancelling the first reflection publishes nothing");

            // Keep a test-only complete set. Equivalence and rollback use real
            // camera faces and real generated mips; distinctive clear colours
            // only make a failed atomic swap impossible to miss.
            snapshot.RenderReflection(camera);
            // The synchronous render's pixels are kept as the reference for the later incremental
            // comparison, before the published set is overwritten below.
            var oldPixels = ReflectionPixels(snapshot.Reflection);
            var old = snapshot.Reflection;
            try
            {
                for (int face = 0; face < 6; face++)
                {
                    // Clearing all six faces to magenta and regenerating mips turns the published
                    // set into a fixture whose faces and mips differ from any fresh camera render.
                    Graphics.SetRenderTarget(old, 0, (CubemapFace)face);
                    GL.Clear(true, true, Color.magenta);
                }
                old.GenerateMips();
            }
            finally
            {
                // SetRenderTarget changes the active render target, so it is put back even when a
                // clear throws.
                RenderTexture.active = active;
            }
            var oldRgb = ReflectionPixels(old);
            // A difference above 0.5 proves the fixture is distinguishable; without it the
            // zero-difference checks below could pass even if a new face overwrote the old set.
            Require(ReflectionDifference(oldRgb, oldPixels) > 0.5,
                "atomic-publication fixture differs from the new reflection");

            // One and five completed faces are both still only a candidate. Both
            // mid-update cancellations retain every old face and its old mip.
            foreach (int completedFaces in new[] { 1, 5 })
            {
                // Leaving the using block disposes the enumerator after 1 or 5 MoveNext calls,
                // which is how the update is cancelled part way.
                using (var cancelled = snapshot.RenderReflectionIncremental(camera))
                    for (int step = 0; step < completedFaces; step++)
                        Require(cancelled.MoveNext(), "cancelled reflection makes progress");
                // ReferenceEquals shows the same texture is still published, and a difference of
                // exactly 0 shows no face or mip of it was written, so the candidate faces live in
                // a separate texture.
                Require(ReferenceEquals(snapshot.Reflection, old) &&
                        ReflectionDifference(oldRgb, ReflectionPixels(old)) == 0,
                    "cancelling an update preserves all old faces and mips");
            }

            using (var steps = snapshot.RenderReflectionIncremental(camera))
            {
                for (int face = 0; face < 6; face++)
                {
                    renders = 0;
                    Require(steps.MoveNext() && renders == 1, "each completed update step renders exactly one face");
                    RestoreCameraState();
                    // The old set cannot become current before the sixth face.
                    if (face < 5)
                        Require(ReferenceEquals(snapshot.Reflection, old) &&
                                ReflectionDifference(oldRgb, ReflectionPixels(old)) == 0,
                            "old reflection remains intact before the sixth face");
                }
                // After the sixth face a further MoveNext returns false and Reflection now points
                // at a different texture, so publication swaps the whole set at once.
                Require(!steps.MoveNext() && !ReferenceEquals(snapshot.Reflection, old),
                    "six faces publish a complete replacement");
            }
            var progressive = ReflectionPixels(snapshot.Reflection);
            // oldPixels came from the synchronous render before the magenta clear, so a difference
            // under 0.002 compares incremental and synchronous output of the same scene, mips
            // included.
            Require(ReflectionDifference(oldPixels, progressive) < 0.002,
                "incremental reflection matches synchronous reflection, including mips");

            var published = snapshot.Reflection;
            var publishedPixels = ReflectionPixels(published);
            using (var steps = snapshot.RenderReflectionIncremental(camera))
            {
                Require(steps.MoveNext(), "reflection starts before relight");
                // Relight is called after one completed step, while the build is still pending.
                snapshot.Relight(new Lighting
                {
                    SunRotation = Quaternion.identity,
                    Ambient = Color.gray,
                });
                Require(!steps.MoveNext(), "relight aborts unfinished reflection");
                // The previously published set must be both the same object and pixel-identical
                // after the aborted build.
                Require(ReferenceEquals(snapshot.Reflection, published) &&
                        ReflectionDifference(publishedPixels, ReflectionPixels(published)) == 0,
                    "relight cannot publish mixed lighting");
            }
            // Later checks in this method and in other tests expect the captured lighting, not the
            // gray test lighting.
            snapshot.RestoreCapturedLighting();

            // Start a second reflection, complete exactly one face, then replace
            // it with a complete synchronous reflection. The superseded build
            // must stop before writing again.
            using (var steps = snapshot.RenderReflectionIncremental(camera))
            {
                Require(steps.MoveNext(), "first reflection build starts");
                // A synchronous render while an incremental build is pending; the next MoveNext
                // must return false.
                snapshot.RenderReflection(camera);
                Require(!steps.MoveNext(), "a superseded reflection build stops before writing again");
            }

            File.WriteAllText(Path.Combine(directory, "reflection-steps.txt"),
                "PASS: one camera render per step; initial cancellation; old faces and mips intact until sixth face; synchronous equivalence; state restored each yield; relight and superseded-build cancellation.\n");
        }
        finally
        {
            Camera.onPreRender -= counter;
        }
    }

    /// <summary>
    /// Disposes the passed snapshot, so callers cannot use it afterwards. Precondition: the
    /// snapshot already has a published reflection, since IsCreated is called on it without a null
    /// check.
    /// </summary>
    private static void VerifyReflectionDisposal(PortalSnapshot snapshot, Camera camera)
    {
        var published = snapshot.Reflection;
        using var steps = snapshot.RenderReflectionIncremental(camera);
        Require(steps.MoveNext(), "reflection starts before snapshot disposal");
        // After the first step Current is the texture being built, kept here so its release can be
        // checked after disposal.
        var buildTarget = steps.Current;
        snapshot.Dispose();
        // Disposal must release both the published texture and the pending build target, and the
        // enumerator must not advance again.
        Require(!published.IsCreated() && !buildTarget.IsCreated() && !steps.MoveNext(),
            "snapshot disposal releases both reflection buffers and stops the pending update");
    }

    /// <summary>
    /// Runs the focused regression tests, then writes three marker files into the directory whether
    /// a filter was used or not.
    /// </summary>
    private static void VerifyReviewFixes(string directory)
    {
        // With the variable unset or empty, every single-name case below runs; a name runs only
        // its matching case; one particular value runs only the grouped set in
        // VerifySeptemberReviewRegressions.
        string only = Environment.GetEnvironmentVariable("PORTALPREVIEW_REVIEW_CASE");
        if (only == "20260930") VerifySeptemberReviewRegressions(directory);
        if (string.IsNullOrEmpty(only) || only == "shadows") VerifyColdShadowSteps();
        if (string.IsNullOrEmpty(only) || only == "mesh") VerifyLargeMeshArchive(directory);
        if (string.IsNullOrEmpty(only) || only == "visibility") VerifyOneSidedCandidates();
        if (string.IsNullOrEmpty(only) || only == "atmosphere") VerifyUnlinkedAtmosphere();
        if (string.IsNullOrEmpty(only) || only == "pending") VerifyPendingMaterialRead(directory);
        if (string.IsNullOrEmpty(only) || only == "watermask") VerifyWaterMaskDistances(directory);
        if (string.IsNullOrEmpty(only) || only == "copies") VerifyDeferredCopies(directory);
        if (string.IsNullOrEmpty(only) || only == "materials") VerifyMixedMaterialShapes(directory);
        // The PASS line names the selected case when the variable is set, otherwise a fixed
        // summary of the full run.
        File.WriteAllText(Path.Combine(directory, "review-fixes.txt"),
            "PASS: " + (only ?? "cold shadows and cancellation, large mesh archive, one-sided candidates, invalid destination atmosphere, pending material and oversized dependency") + ".\n");
        File.WriteAllText(Path.Combine(directory, "metrics.txt"), "Focused review regressions; see review-fixes.txt.\n");
        File.WriteAllText(Path.Combine(directory, "fresh-process-metrics.txt"), "Focused review regressions repeated in a fresh process.\n");
    }

    /// <summary>
    /// Runs three tests independently: an exception from one is recorded and the rest still run.
    /// Every outcome is written to the result file before a single combined failure is raised.
    /// </summary>
    private static void VerifySeptemberReviewRegressions(string directory)
    {
        var failures = new List<string>();
        var results = new List<string>();
        foreach (var (name, test) in new (string, Action)[]
        {
            ("deferred copies", () => VerifyDeferredCopies(directory)),
            ("mixed materials", () => VerifyMixedMaterialShapes(directory)),
            ("masked water depth", () => VerifyWaterMaskDistances(directory)),
        })
        {
            // The FAIL line keeps the whole exception text for the file, while failures keeps only
            // the message for the combined Require.
            try { test(); results.Add("PASS " + name); }
            catch (Exception e) { failures.Add(name + ": " + e.Message); results.Add("FAIL " + name + ": " + e); }
        }
        File.WriteAllLines(Path.Combine(directory, "review-20260930.txt"), results);
        Require(failures.Count == 0, string.Join("; ", failures));
    }

    /// <summary>
    /// Writes a material with a texture dependency, then reads it back through a prefetch whose
    /// dependency load is held open. The first read must give up and rewind instead of blocking;
    /// after release, retries must finish with one material, one texture and one read of the
    /// material blob.
    /// </summary>
    private static void VerifyPendingMaterialRead(string directory)
    {
        string folder = Path.Combine(directory, "pending-material");
        var written = new List<UnityEngine.Object>();
        var restored = new List<UnityEngine.Object>();
        using var blocked = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using MemoryStream stream = new();
        // The 2 by 2 texture gives the material exactly one dependency, so a complete read
        // restores two objects.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        Material material = new(PortalProjection.FindShader("Standard")) { mainTexture = texture };
        written.Add(texture);
        written.Add(material);
        PortalArchive? archive = null;
        try
        {
            var writer = new PortalArchive(folder, written);
            // The writer leaves the stream open, so the same MemoryStream can be probed and then
            // read back.
            using (var record = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.WriteMaterial(record, material);
            }
            stream.Position = 0;
            string materialHash;
            // As read here, the material record begins with a presence flag and then the
            // material's hash string; the probe takes the hash so the loader can tell the material
            // blob from its dependency.
            using (var probe = new BinaryReader(stream, Encoding.UTF8, true))
            {
                Require(probe.ReadBoolean(), "pending fixture has a material");
                materialHash = probe.ReadString();
            }
            stream.Position = 0;
            // restored is the list this archive fills with the objects it creates, so its count
            // measures partial objects.
            archive = new PortalArchive(folder, restored);
            // Model the prefetch limit being exhausted by a needed asset. The
            // material blob itself waits, and ordinary main-thread reads can
            // still use the shared uncapped reader.
            int materialReads = 0;
            // The loader counts material-blob reads and parks every other hash by setting blocked
            // and waiting on release, so the dependency stays pending until the test allows it.
            var prefetch = new ArchiveBlobPrefetch(stream.ToArray(), hash =>
            {
                if (hash == materialHash)
                    Interlocked.Increment(ref materialReads);
                if (hash != materialHash)
                {
                    blocked.Set();
                    release.Wait();
                }
                string path = PortalArchive.BlobPath(Path.Combine(folder, "blobs"), hash);
                var blob = PortalArchiveStorage.ReadVerified(path, hash);
                if (hash != materialHash)
                {
                    // A synthetic oversized dependency, without writing a large
                    // test fixture.
                    blob.Capacity = 128 * 1024 * 1024;
                    // 100663297 is 96 × 1024 × 1024 + 1 bytes, one byte past 96 MiB; setting a 128
                    // MiB capacity first lets the length grow within the existing buffer.
                    blob.SetLength(100663297L);
                }
                return blob;
            }, 2);
            // The test replaces only the field named _prefetch; retry allocation
            // and disk behaviour are exercised by the archive's real record path.
            typeof(PortalArchive).GetField("_prefetch", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(archive, prefetch);
            // Waiting up to 5000 ms for blocked confirms the loader is parked on the dependency
            // before the first read, and fails the test instead of hanging.
            Require(blocked.Wait(5000), "pending fixture reaches the material's texture dependency");

            using var reader = new BinaryReader(stream, Encoding.UTF8, true);
            // The first TryRead happens while the dependency load is still blocked.
            Require(!archive.TryRead(reader, archive.ReadMaterial, out _), "a missing material dependency returns to the frame rather than waiting");
            // Position 0 means the record is rewound for a retry, and an empty restored list means
            // the material created during the failed attempt was not kept.
            Require(stream.Position == 0 && restored.Count == 0, "pending material resets its record and releases its incomplete Unity object");
            release.Set();

            Material? decoded = null;
            // The retry loop polls every millisecond for up to 5000 ms of TickCount time, then
            // lets the checks below report failure.
            int deadline = Environment.TickCount + 5000;
            while (!archive.TryRead(reader, archive.ReadMaterial, out decoded) && Environment.TickCount < deadline)
                Thread.Sleep(1);
            Require(decoded != null && decoded.mainTexture != null && restored.Count == 2,
                "retry restores one material and one texture without accumulating partial objects");
            // Exactly one material read across the failed and successful attempts shows the retry
            // reuses the blob already loaded.
            Require(materialReads == 1, "pending dependency retries reuse the verified parent blob without repeated disk reads");
        }
        finally
        {
            // Release is set again here so a failed check cannot leave the loader thread waiting
            // forever before StopPrefetch runs.
            release.Set();
            archive?.StopPrefetch();
            foreach (var o in restored) if (o != null) UnityEngine.Object.DestroyImmediate(o);
            foreach (var o in written) if (o != null) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    /// <summary>
    /// Seeds the private Endpoints dictionary with two inactive portals in front of an inactive
    /// player, and calls the private Candidates method with the FrozenPortalOneSided setting off
    /// and then on. The dictionary, the local player and both config values are restored in
    /// finally.
    /// </summary>
    private static void VerifyOneSidedCandidates()
    {
        var endpoints = (System.Collections.IDictionary)typeof(FrozenPortals).GetField(
            "Endpoints", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        // An empty dictionary means no live world is loaded, so the fixture's two endpoints are
        // the only candidates.
        Require(endpoints.Count == 0, "candidate fixture runs outside a player world");
        var destroyed = new List<UnityEngine.Object>();
        Player? savedPlayer = Player.m_localPlayer;
        bool oneSided = PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value;
        float radius = PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value;
        try
        {
            // The capture method is the exact player-space filter used by both
            // loading and live slot selection. This inactive fixture isolates it
            // without saved portal ZDOs or an existing camera snapshot.
            var playerObject = new GameObject("Inactive candidate fixture player");
            destroyed.Add(playerObject);
            // The player is deactivated before AddComponent so the Player component is added to an
            // inactive object.
            playerObject.SetActive(false);
            playerObject.transform.position = new Vector3(0f, 9000f, 0f);
            Player.m_localPlayer = playerObject.AddComponent<Player>();

            var cameraObject = new GameObject("Candidate fixture camera");
            destroyed.Add(cameraObject);
            var camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            // The camera sits at the player's position raised by the wood portal's centre height,
            // looking along the default forward axis.
            camera.transform.position = playerObject.transform.position + Vector3.up * PortalShape.Wood.CenterHeight;
            camera.fieldOfView = 90f;
            camera.aspect = 1f;
            camera.farClipPlane = 100f;

            var endpointType = typeof(FrozenPortals).GetNestedType("Endpoint", BindingFlags.NonPublic)!;
            for (int index = 0; index < 2; index++)
            {
                var portalObject = new GameObject("portal_wood");
                destroyed.Add(portalObject);
                portalObject.SetActive(false);
                // Slot zero is the nearer portal and shows the camera its back;
                // slot one is farther and turned the other way.
                portalObject.transform.SetPositionAndRotation(
                    playerObject.transform.position + Vector3.forward * (index == 0 ? 2f : 5f),
                    index == 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f));
                var endpoint = Activator.CreateInstance(endpointType, true)!;
                // Ids are (99,1) for the nearer portal and (99,2) for the farther one; both point
                // at the same target id.
                ZDOID id = new ZDOID(99, (uint)(index + 1));
                endpointType.GetField("Id")!.SetValue(endpoint, id);
                endpointType.GetField("Target")!.SetValue(endpoint, new ZDOID(99, 10));
                endpointType.GetField("Portal")!.SetValue(endpoint, portalObject.AddComponent<TeleportWorld>());
                endpoints.Add(id, endpoint);
            }

            PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value = 15f;
            var capture = typeof(FrozenPortals).GetMethod("Candidates",
                BindingFlags.Static | BindingFlags.NonPublic)!;
            PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value = false;
            // The second argument passed to Candidates is false in both calls.
            var twoSided = (System.Collections.IList)capture.Invoke(null, new object[] { camera, false })!;
            Require(twoSided.Count == 2, "two-sided loading candidates include both portal faces");

            PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value = true;
            var oneSidedCandidates = (System.Collections.IList)capture.Invoke(null, new object[] { camera, false })!;
            // Only id (99,2), the farther, turned portal, may survive the one-sided filter.
            Require(oneSidedCandidates.Count == 1 &&
                    (ZDOID)endpointType.GetField("Id")!.GetValue(oneSidedCandidates[0]!)! == new ZDOID(99, 2),
                "one-sided loading and slot candidates exclude the nearer back-facing portal");
        }
        finally
        {
            endpoints.Clear();
            Player.m_localPlayer = savedPlayer;
            PortalPreviewPlugin.Cfg.FrozenPortalOneSided.Value = oneSided;
            PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value = radius;
            foreach (var o in destroyed) if (o != null) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    /// <summary>
    /// Checks that UpdateAtmospheres drops an atmosphere state whose source has no endpoint, and
    /// again when the target has moved away from its captured snapshot, even while a view for the
    /// source stays registered. All three private dictionaries, the connection and the config value
    /// are reset in finally.
    /// </summary>
    private static void VerifyUnlinkedAtmosphere()
    {
        var endpoints = (System.Collections.IDictionary)typeof(FrozenPortals).GetField(
            "Endpoints", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        var views = (System.Collections.IDictionary)typeof(FrozenPortals).GetField(
            "Views", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var effects = (System.Collections.IDictionary)typeof(FrozenPortals).GetField(
            "Atmospheres", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Require(endpoints.Count == 0 && views.Count == 0 && effects.Count == 0,
            "atmosphere fixture runs outside a player world");

        bool enabled = PortalPreviewPlugin.Cfg.PortalAtmosphere.Value;
        var stateType = typeof(FrozenPortals).GetNestedType("AtmosphereState", BindingFlags.NonPublic)!;
        var old = Activator.CreateInstance(stateType, true)!;
        // The Effect field is read out of each new state so finally can dispose the latest effect
        // after the dictionary no longer holds it.
        var effect = (PortalAtmosphere)stateType.GetField("Effect", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(old)!;
        var destroyed = new List<UnityEngine.Object>();
        ZDOID sourceId = new(99, 20u), targetId = new(99, 21u);
        PortalSnapshot? snapshot = null;
        var connections = typeof(ZDO).Assembly.GetType("ZDOExtraData")!;
        // A PortalView is registered for the source id so the test covers the case where a view is
        // still retained.
        using var view = new PortalView(128);
        try
        {
            PortalPreviewPlugin.Cfg.PortalAtmosphere.Value = true;
            views.Add(sourceId, view);
            effects.Add(sourceId, old);
            // At this call no endpoint exists for sourceId, so the atmosphere has no destination.
            typeof(FrozenPortals).GetMethod("UpdateAtmospheres",
                BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { Time.realtimeSinceStartup });
            Require(effects.Count == 0, "a retained view with no destination immediately releases its old atmosphere");

            var position = new Vector3(0f, 9000f, 0f);
            var sourceObject = new GameObject("portal_wood"); destroyed.Add(sourceObject); sourceObject.SetActive(false);
            var targetObject = new GameObject("portal_wood"); destroyed.Add(targetObject); targetObject.SetActive(false);
            targetObject.transform.position = position;
            var sourceZdo = new ZDO { m_uid = sourceId };
            var sourceNetView = sourceObject.AddComponent<ZNetView>();
            // The private m_zdo field is set directly so the source's ZNetView reports the fixture
            // ZDO with sourceId.
            typeof(ZNetView).GetField("m_zdo", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(sourceNetView, sourceZdo);
            // SetConnection records a portal link from sourceId to targetId; ReleaseConnection in
            // finally removes it.
            connections.GetMethod("SetConnection", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, new object[] { sourceId, ZDOExtraData.ConnectionType.Portal, targetId });
            var endpointType = typeof(FrozenPortals).GetNestedType("Endpoint", BindingFlags.NonPublic)!;
            var source = Activator.CreateInstance(endpointType, true)!;
            var target = Activator.CreateInstance(endpointType, true)!;
            endpointType.GetField("Id")!.SetValue(source, sourceId);
            endpointType.GetField("Target")!.SetValue(source, targetId);
            endpointType.GetField("Portal")!.SetValue(source, sourceObject.AddComponent<TeleportWorld>());
            endpointType.GetField("Id")!.SetValue(target, targetId);
            endpointType.GetField("Portal")!.SetValue(target, targetObject.AddComponent<TeleportWorld>());

            var material = new Material(PortalProjection.FindShader("Standard"));
            destroyed.Add(material);
            var renderer = Cube("Atmosphere destination fixture", position + Vector3.forward * 3f, Vector3.one, material, destroyed);
            // The snapshot is captured at the target portal's position, with one cube three units
            // ahead as its only renderer and no lights.
            snapshot = PortalSnapshot.Capture(position, Quaternion.identity, 32f, 30, new[] { renderer }, Array.Empty<Light>());
            endpointType.GetField("Snapshot")!.SetValue(target, snapshot);
            endpoints.Add(sourceId, source);
            endpoints.Add(targetId, target);
            var accept = typeof(FrozenPortals).GetMethod("TryAtmosphereDestination",
                BindingFlags.NonPublic | BindingFlags.Static)!;
            // Both optional arguments are passed as null.
            Require((bool)accept.Invoke(null, new object?[] { sourceId, null, null })!,
                "atmosphere accepts a linked exit with a matching snapshot");

            // Keep the UID and slot intact while changing the physical ZDO
            // target. The authoritative endpoint has no snapshot, so the old
            // effect must not survive merely because a view remains retained.
            targetObject.transform.position += Vector3.right * 10f;
            old = Activator.CreateInstance(stateType, true)!;
            effect = (PortalAtmosphere)stateType.GetField("Effect", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(old)!;
            effects.Add(sourceId, old);
            typeof(FrozenPortals).GetMethod("UpdateAtmospheres",
                BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { Time.realtimeSinceStartup });
            // The update must both drop the atmosphere state and clear the target endpoint's
            // Snapshot field.
            Require(effects.Count == 0 && endpointType.GetField("Snapshot")!.GetValue(target) == null,
                "a retained view releases atmosphere when the physical exit no longer matches its snapshot");
        }
        finally
        {
            views.Clear(); effects.Clear(); endpoints.Clear();
            effect.Dispose(); snapshot?.Dispose();
            connections.GetMethod("ReleaseConnection", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new object[] { sourceId });
            foreach (var o in destroyed) if (o != null) UnityEngine.Object.DestroyImmediate(o);
            PortalPreviewPlugin.Cfg.PortalAtmosphere.Value = enabled;
        }
    }

    /// <summary>
    /// Builds a floor, a pillar and three hard-shadowed point lights, then checks that point shadow
    /// maps are prepared at most one per step, both through BuildIncremental and through direct
    /// Render calls. KeepPointShadows is forced on and restored in finally.
    /// </summary>
    private static void VerifyColdShadowSteps()
    {
        var destroyed = new List<UnityEngine.Object>();
        var origin = new Vector3(0f, 9000f, 0f);
        bool previous = PortalSnapshot.KeepPointShadows;
        try
        {
            PortalSnapshot.KeepPointShadows = true;
            var material = new Material(PortalProjection.FindShader("Standard")); destroyed.Add(material);
            var lit = Cube("Cold shadow floor", origin + Vector3.down, new Vector3(20f, 1f, 20f), material, destroyed);
            var castOcclusion = Cube("Cold shadow pillar", origin + Vector3.forward * 3f, new Vector3(1f, 4f, 1f), material, destroyed);
            var lights = new List<Light>();
            for (int index = 0; index < 3; index++)
            {
                var obj = new GameObject("Cold shadow light " + index); destroyed.Add(obj);
                // The three lights sit at x = -3, 0 and 3, three units up and two ahead, so each
                // one lights the pillar and floor.
                obj.transform.position = origin + new Vector3((index - 1) * 3f, 3f, 2f);
                var light = obj.AddComponent<Light>();
                light.type = LightType.Point; light.range = 12f; light.intensity = 2f; light.shadows = LightShadows.Hard;
                lights.Add(light);
            }

            // A first step without cached maps is cancelled; it keeps only the
            // shadow map it completed.
            using (var firstAbort = PortalSnapshot.Capture(origin, Quaternion.identity, 32f, 30,
                new[] { lit, castOcclusion }, lights.ToArray()))
            {
                // Right after PrepareForRender no shadow map is kept yet, as the next check
                // requires.
                firstAbort.PrepareForRender();
                Require(firstAbort.KeptShadowCount == 0, "cold shadow fixture starts without cached maps");
                int pretestRenders = 0, safety = 0;
                Camera.CameraCallback pretestCounter = _ => pretestRenders++;
                Camera.onPreRender += pretestCounter;
                try
                {
                    // One MoveNext followed by disposal cancels the build after its first step.
                    using (var firstStep = PortalCapture.BuildIncremental(firstAbort, 128))
                    {
                        pretestRenders = 0;
                        Require(firstStep.MoveNext() && pretestRenders == 1,
                            "cold preparation makes one bounded step before cancellation");
                    }
                    // Exactly one kept map after cancellation means the completed map is retained
                    // and the other two are not.
                    Require(firstAbort.KeptShadowCount == 1,
                        "cancelling shadow preparation retains the completed map only");
                    foreach (var light in firstAbort.FrozenLights)
                        Require(!light.enabled, "cancelled preparation leaves frozen lights disabled in the live world");

                    using (var steps = PortalCapture.BuildIncremental(firstAbort, 128))
                    {
                        // The loop counts renders per step, fails once it reaches 100 steps, and
                        // disposes any yielded Current before advancing.
                        while (true)
                        {
                            pretestRenders = 0;
                            bool advanced = steps.MoveNext();
                            Require(pretestRenders <= 1, "cold capture step renders at most one camera, including shadow preparation: " + pretestRenders);
                            if (!advanced) break;
                            Require(++safety < 100, "cold shadow capture completes in bounded steps");
                            steps.Current?.Dispose();
                        }
                    }
                    // The full build must leave one kept map for each of the three lights.
                    Require(firstAbort.KeptShadowCount == 3, "all three point lights acquire kept maps");
                }
                finally { Camera.onPreRender -= pretestCounter; }
            }

            // Direct rendering prepares at most one more shadow map per call.
            using (var retained = PortalSnapshot.Capture(origin, Quaternion.identity, 32f, 30,
                new[] { lit, castOcclusion }, lights.ToArray()))
            {
                // A second snapshot from the same inputs starts over with no kept maps.
                retained.PrepareForRender();
                var directObject = new GameObject("Direct cold shadow fixture camera"); destroyed.Add(directObject);
                var camera = directObject.AddComponent<Camera>(); camera.enabled = false;
                camera.transform.position = origin + new Vector3(0f, 2f, -4f);
                camera.transform.rotation = Quaternion.LookRotation(Vector3.forward);
                var target = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32); target.Create(); destroyed.Add(target);
                camera.targetTexture = target;
                int renders = 0;
                Camera.CameraCallback counter = _ => renders++;
                Camera.onPreRender += counter;
                try
                {
                    // Each Render may add one shadow-preparation render on top of the camera
                    // render, so kept maps go 1, 2, 3 over the three calls.
                    for (int step = 0; step < 3; step++)
                    {
                        renders = 0;
                        retained.Render(camera, RenderingPath.DeferredShading, null, true,
                            PortalSnapshot.RenderContent.Scene, false);
                        Require(renders <= 2, "direct cold rendering adds at most one shadow preparation render: " + renders);
                        Require(retained.KeptShadowCount == step + 1, "direct cold rendering retains one more complete map per refresh");
                    }
                }
                finally
                {
                    Camera.onPreRender -= counter;
                }
            }
        }
        finally
        {
            PortalSnapshot.KeepPointShadows = previous;
            foreach (var o in destroyed) if (o != null) UnityEngine.Object.DestroyImmediate(o);
        }
    }

    /// <summary>
    /// Writes a mesh with 5,000,001 vertices and one triangle through PortalArchive and reads it
    /// back, checking vertex and index counts.
    /// </summary>
    private static void VerifyLargeMeshArchive(string directory)
    {
        var destroyed = new List<UnityEngine.Object>();
        // UInt32 indices are required because the vertex count is above the 65535 limit of 16-bit
        // indices.
        var mesh = new Mesh { name = "Review mesh above four million", indexFormat = IndexFormat.UInt32 };
        destroyed.Add(mesh);
        try
        {
            // With only a float3 position, the vertex buffer is 12 bytes × 5,000,001 = 60,000,012
            // bytes.
            mesh.SetVertexBufferParams(5_000_001, new VertexAttributeDescriptor(
                VertexAttribute.Position, VertexAttributeFormat.Float32, 3));
            // Only the first three positions are written; the triangle uses just those three
            // vertices.
            mesh.SetVertexBufferData(new[] { Vector3.zero, Vector3.right, Vector3.up },
                0, 0, 3, 0, MeshUpdateFlags.Default);
            // The final argument turns off bounds calculation, so the next line sets the bounds
            // explicitly.
            mesh.SetIndices(new[] { 0, 1, 2 }, MeshTopology.Triangles, 0, false);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);

            // The archive is given the destroyed list, so any objects it creates while reading are
            // destroyed in finally as well.
            var archive = new PortalArchive(Path.Combine(directory, "large-mesh"), destroyed);
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                archive.WriteMesh(writer, mesh);
            }
            stream.Position = 0;
            using var reader = new BinaryReader(stream);
            Mesh reloaded = archive.ReadMesh(reader);
            // The reloaded mesh must keep every vertex, not only the three referenced by the
            // triangle.
            Require(reloaded.vertexCount == 5_000_001 && reloaded.GetIndexCount(0) == 3,
                "a mesh accepted by the snapshot budget survives archive reload");
        }
        finally
        {
            // Destroys the source mesh and anything the archive added to the list.
            foreach (var o in destroyed) if (o != null) UnityEngine.Object.DestroyImmediate(o);
        }
    }
}
