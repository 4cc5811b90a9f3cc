/*
 * Builds a PortalWorld, travels between its linked portals and reads the results from the log
 * (PortalWorld.Logged, FramesUntilLogged) and from the status lines. The first class covers
 * capture on arrival, the archive saved under the world UID, reloading it after "frozenportal
 * clear", showing views on approach or always, the nearest-first limit, rejected archives and the
 * per-blob size limit. The second class covers when each SnapshotUpdates mode replaces a saved
 * scene, and a retry with a smaller radius. The third covers removing saved scenes of portals that
 * are gone, and the hardware profile's limits. Loads, captures and cleanup finish on worker
 * threads, so the tests poll frames until a log line or report appears. Settings live in the
 * shared static config, so changed ones are restored, often in finally blocks.
 */
using System.IO;
using System.Linq;
using PortalPreview;
using UnityEngine;
using Xunit;

/// <summary>A linked portal's destination captured, saved, loaded, shown, and kept up to date.</summary>
public class PortalPreviewDestinationTests
{
    /// <summary>
    /// Joins the status lines so that Contains can match text on any of them.
    /// </summary>
    static string Status() => string.Join("\n", PortalPreviewStart.Console("frozenportal status"));

    /// <summary>
    /// Builds a world, sets the update mode, turns always-visible off, lets 100 frames settle, and
    /// goes through the entry so the exit's scene is captured; the caller disposes the world.
    /// </summary>
    static PortalWorld Visited(SnapshotUpdates updates = SnapshotUpdates.EveryTrip)
    {
        PortalWorld world = PortalWorld.Build();
        PortalPreviewPlugin.Cfg.SnapshotUpdates.Value = updates;
        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = false;
        world.Frames(100);
        world.VisitExit();
        return world;
    }

    [Fact]
    public void TheExitsSceneWithinTheRadiusIsCapturedOnArrivalAndSaved()
    {
        using PortalWorld world = PortalWorld.Build();
        world.Frames(100);
        // Logged keeps only the lines written during the trip, so lines left by earlier worlds
        // cannot match.
        var logged = PortalWorld.Logged(world.VisitExit);
        // The four near objects each carry a 4-vertex mesh, so 4 meshes give 4 × 4 = 16 vertices;
        // the far object, 400 m from the exit, adds none.
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes, 16 unique / 16 placed vertices"));
        Assert.True(File.Exists(world.ExitArchive));
        // Archives go under the world's UID, so each built world writes to a folder of its own.
        Assert.StartsWith(Path.Combine(Start.Root, "cache", "PortalPreview", "PortalSnapshots", world.Net.GetWorldUID().ToString()), world.ExitArchive);
    }

    [Fact]
    public void TheSavedSceneIsLoadedFromDiskAndShownInTheOpening()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        // Back at the entry, the entry portal's opening shows the exit's scene: "1:2 using 1:1".
        Assert.Contains("showing 1 portal views with frozen lighting: 1:2 using 1:1 (4 meshes", Status());

        // After "clear" the next showing must come from the archive on disk; the wait is for the
        // load's log line, because the load finishes on a worker thread.
        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.FramesUntilLogged("Loaded 1:1 ("); });
        Assert.Contains(logged, line => line.Contains("Loaded 1:1 (") && line.Contains("from disk"));
        Assert.Contains("exit snapshot ready (4 meshes)", Status());
    }

    [Fact]
    public void ABlobAskedForBeforeAnotherBlobNamesItIsReadOnce()
    {
        // Two 64-character hashes: one blob is asked for directly, the other blob names it.
        string asked = new string('a', 64), naming = new string('b', 64);
        int reads = 0;
        // The naming blob is a 64 byte followed by the 64 characters of the asked hash; every
        // other read is counted and a second one throws, so reading the asked blob twice fails the
        // test.
        Stream Read(string hash)
        {
            if (hash == naming) return new MemoryStream([64, .. System.Text.Encoding.ASCII.GetBytes(asked)]);
            if (++reads > 1) throw new IOException("read twice");
            return new MemoryStream([1, 2, 3]);
        }
        using var prefetch = new ArchiveBlobPrefetch([], Read, 1);
        // A first TryTake misses and starts the read; waiting for Idle lets the background read
        // finish before the next step.
        void Ask(string hash)
        {
            Assert.False(prefetch.TryTake(hash, out _));
            while (!prefetch.Idle) System.Threading.Thread.Sleep(1);
        }
        Ask(asked);
        Ask(naming);
        // The asked blob is still held after the naming blob referred to it, and it is the 3-byte
        // stream from the single read.
        Assert.True(prefetch.TryTake(asked, out Stream blob));
        Assert.Equal(3, blob.Length);
    }

    [Fact]
    public void ViewsShowOnApproachOrAlways()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        // With a 15 m radius, moving player and camera 18 m back puts them outside it.
        PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value = 15f;
        Vector3 away = new(0f, 0f, 18f);
        world.Player.transform.position += away;
        world.Camera.transform.position += away;
        world.Camera.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
        world.Frames(60);
        Assert.Contains("outside the configured approach radius", Status());
        // Always-visible shows the view whatever the distance; it is reset afterwards for later
        // tests.
        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = true;
        world.Frames(20);
        Assert.Contains("exit snapshot ready (4 meshes)", Status());
        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = false;
    }

    [Fact]
    public void WithinMaxVisiblePortalsTheNearestIsShown()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        // A second linked pair tagged "second": its exit stands 900 m from the first exit with an
        // object beside it, its entry 6 m to the side of the first entry.
        Vector3 secondExitAt = PortalWorld.ExitAt + new Vector3(-900f, 0f, 0f);
        TeleportWorld secondExit = PortalWorld.Portal(secondExitAt, Quaternion.identity, "second");
        world.NearExit.Add(secondExit.gameObject);
        world.NearExit.Add(PortalWorld.Thing("second near", secondExitAt + new Vector3(0f, 0f, 5f), Color.blue));
        TeleportWorld secondEntry = PortalWorld.Portal(PortalWorld.EntryAt + new Vector3(6f, 0f, 0f), Quaternion.identity, "second");
        world.NearExit.Add(secondEntry.gameObject);
        world.Frames(20);
        // Going through the second pair and back captures its exit too, giving the 1:4 / 1:3 view.
        secondEntry.Teleport(world.Player);
        world.Frames(200);
        secondExit.Teleport(world.Player);
        world.Frames(200);
        // With only one view allowed, whichever entry is nearer decides what is shown.
        PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value = 1;
        try
        {
            // Standing 4 m before the second entry (x 6) must show 1:4, and before the first (x 0)
            // must show 1:2.
            foreach ((Vector3 at, string shown) in new[] { (new Vector3(6f, 0f, -4f), "1:4 using 1:3"), (new Vector3(0f, 0f, -4f), "1:2 using 1:1") })
            {
                world.Player.transform.position = PortalWorld.EntryAt + at;
                // Camera 1.8 m up and 3 m behind the player, looking along +z.
                world.Camera.transform.SetPositionAndRotation(PortalWorld.EntryAt + at + new Vector3(0f, 1.8f, -3f), Quaternion.identity);
                world.Frames(60);
                string status = Status();
                Assert.True(status.Contains("showing 1 portal views with frozen lighting: " + shown), status);
            }
        }
        finally { PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value = 0; }
    }

    [Fact]
    public void ADamagedArchiveIsRejectedAndThePortalCapturedAgain()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        byte[] bytes = File.ReadAllBytes(world.ExitArchive);
        // XOR with 0x5A scrambles every byte from offset 60 on and leaves the first 60 bytes as
        // written.
        for (int i = 60; i < bytes.Length; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(world.ExitArchive, bytes);
        // After "clear" the reload reads the damaged file, which no longer matches the real
        // portal, so the load is rejected and status reports a failed capture.
        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.FramesUntilLogged("Ignoring 1:1 snapshot"); });
        Assert.Contains(logged, line => line.Contains("Ignoring 1:1 snapshot: no saved scene matches the real portal"));
        Assert.Contains("exit capture failed", Status());

        // The next arrival captures the portal again and replaces the rejected archive.
        logged = PortalWorld.Logged(world.VisitExit);
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes"));
    }

    [Fact]
    public void TheBlobLimitBoundsEachPieceOfASavedScene()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        // LimitBlobSize switches MaxBlobBytes between the unlimited and the default limit.
        PortalPreviewPlugin.Cfg.LimitBlobSize.Value = false;
        Assert.Equal(PortalArchiveStorage.UnlimitedBlobBytes, PortalArchiveStorage.MaxBlobBytes);
        PortalPreviewPlugin.Cfg.LimitBlobSize.Value = true;
        Assert.Equal(PortalArchiveStorage.DefaultMaxBlobBytes, PortalArchiveStorage.MaxBlobBytes);
        try
        {
            // A 1024-byte limit is below the size of a piece of the saved scene, so the reload
            // fails and, unlike the damaged case, the file is kept.
            PortalArchiveStorage.MaxBlobBytes = 1024;
            var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.FramesUntilLogged("Cannot load 1:1;"); });
            Assert.Contains(logged, line => line.Contains("Cannot load 1:1; retaining file: Portal blob is missing or corrupt"));
        }
        finally { PortalArchiveStorage.MaxBlobBytes = PortalArchiveStorage.DefaultMaxBlobBytes; }
    }
}

/// <summary>When a portal's saved scene is replaced, and what is cleaned up.</summary>
public class PortalPreviewUpdateTests
{
    /// <summary>
    /// Like the other Visited, but leaves always-visible as it is.
    /// </summary>
    static PortalWorld Visited(SnapshotUpdates updates)
    {
        PortalWorld world = PortalWorld.Build();
        PortalPreviewPlugin.Cfg.SnapshotUpdates.Value = updates;
        world.Frames(100);
        world.VisitExit();
        return world;
    }

    /// <summary>
    /// Runs the optional step, goes back through the exit and returns the one "Leaving 1:1 (" line;
    /// Single fails if there are none or several.
    /// </summary>
    static string Leaving(PortalWorld world, System.Action before = null)
    {
        before?.Invoke();
        return PortalWorld.Logged(world.ReturnToEntry).Single(line => line.Contains("Leaving 1:1 ("));
    }

    [Fact]
    public void TheTeleportWaitsForTheDepartureAndArrivalCaptures()
    {
        using PortalWorld world = PortalWorld.Build();
        PortalPreviewPlugin.Cfg.SnapshotUpdates.Value = SnapshotUpdates.EveryTrip;
        world.Frames(100);
        // UpdateTeleport is private, so Harmony's AccessTools binds it to a delegate that can step
        // the teleport with a chosen time.
        var updateTeleport = HarmonyLib.AccessTools.MethodDelegate<System.Action<Player, float>>(HarmonyLib.AccessTools.Method(typeof(Player), "UpdateTeleport"));
        Vector3 departure = world.Player.transform.position;
        world.Entry.Teleport(world.Player);
        // Even a 3 s step leaves the player at the departure point: the teleport waits for the
        // departure capture.
        updateTeleport(world.Player, 3f);
        Assert.Equal(departure, world.Player.transform.position);

        // Up to 100 frames for the departure capture to finish and the player to be moved.
        for (int i = 0; i < 100 && world.Player.transform.position == departure; i++) world.Frames(1);
        Assert.NotEqual(departure, world.Player.transform.position);
        Assert.False(FrozenPortals.HoldDeparture(world.Player));
        // Once moved, a short step keeps the teleport going until the arrival capture is logged,
        // after which it ends.
        updateTeleport(world.Player, 0.05f);
        Assert.True(world.Player.IsTeleporting());
        var logged = PortalWorld.Logged(() => world.Frames(100));
        Assert.False(world.Player.IsTeleporting());
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2"));
    }

    [Fact]
    public void EveryTripRecapturesOnLeavingButNotWithinTwoMinutesOfACaptureSinceArrival()
    {
        using PortalWorld world = Visited(SnapshotUpdates.EveryTrip);
        Assert.EndsWith("Leaving 1:1 (EveryTrip): saved scene kept, captured 6 s ago, since you arrived", Leaving(world));
        world.VisitExit();
        // Skipping 121 s of real time passes the two-minute window, so leaving captures again.
        Assert.EndsWith("captured under the loading screen, every trip", Leaving(world, () => EngineLoop.SkipRealtime(121)));
    }

    [Fact]
    public void WhenChangedRecapturesOnlyAfterSomethingAroundThePortalChanged()
    {
        using PortalWorld world = Visited(SnapshotUpdates.WhenChanged);
        Assert.EndsWith("saved scene kept, nothing around it was built, removed or dug since its last capture", Leaving(world));
        world.VisitExit();
        // A new wall 6 m from the exit; its ZNetView is added while inactive and then activated,
        // as PortalWorld.Portal builds portals, so it counts as something built near the portal.
        GameObject wall = PortalWorld.Thing("new wall", PortalWorld.ExitAt + new Vector3(6f, 0f, -3f), Color.white);
        wall.SetActive(false);
        wall.AddComponent<ZNetView>();
        wall.SetActive(true);
        world.NearExit.Add(wall);
        Assert.EndsWith("captured under the loading screen, something around it changed since its last capture", Leaving(world));
    }

    [Fact]
    public void OnceKeepsTheSceneUntilARefreshBesideIt()
    {
        using PortalWorld world = Visited(SnapshotUpdates.Once);
        Assert.EndsWith("saved scene kept, updated only by 'frozenportal refresh'", Leaving(world));
        world.VisitExit();
        // Under Once only a refresh standing beside the portal captures it again.
        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal refresh"); world.FramesUntilLogged("Captured loaded exit 1:1 -> 1:2"); });
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2"));
    }

    [Fact]
    public void ACaptureOverTheSizeLimitIsTriedAgainWithASmallerRadius()
    {
        // A 64 m radius with a limit of 100,000 unique vertices.
        PortalPreviewPlugin.Cfg.FrozenPortalRadius.Value = 64f;
        PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value = 100000;
        try
        {
            using PortalWorld world = PortalWorld.Build();
            // 56 m from the exit: inside the 64 m radius but outside the 48 m retry.
            GameObject big = PortalWorld.Thing("big", PortalWorld.ExitAt + new Vector3(0f, 0f, 56f), Color.gray);
            world.FarFromExit.Add(big);
            Mesh mesh = big.GetComponent<MeshFilter>().sharedMesh;
            // 100,002 vertices plus 16 from the four near meshes make the 100,018 reported, over
            // the limit; 99,999 indices form 33,333 triangles.
            mesh.vertices = Enumerable.Range(0, 100002).Select(i => new Vector3(i % 300 * 0.01f, i / 300 * 0.01f, 0f)).ToArray();
            mesh.triangles = Enumerable.Range(0, 100000).ToArray()[..99999];
            mesh.RecalculateBounds();
            var logged = PortalWorld.Logged(() => { world.Frames(100); world.VisitExit(); });
            // For 64 m the retry radius is 48 m, three quarters; the big mesh falls outside it, so
            // only the 4 near meshes are captured.
            Assert.Contains(logged, line => line.Contains("Portal 1:1 could not be captured: Snapshot needs 100,018 unique vertices; Max unique vertices is 100,000.")
                && line.EndsWith("Trying again with a 48 m radius."));
            Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes"));
        }
        finally
        {
            // Only the vertex limit is restored here.
            PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value = 8000000;
        }
    }
}

/// <summary>Saved scenes of portals that are gone are removed; the hardware profile in use.</summary>
public class PortalPreviewCleanupAndProfileTests
{
    /// <summary>A saved scene's header, as PortalSnapshot writes it, for a portal standing at the place given, 8 days old.</summary>
    static string SavedScene(PortalWorld world, string id, Vector3 position, Quaternion rotation)
    {
        // Saved scenes sit in a folder per world UID, the one the cleanup scans.
        string directory = FrozenPortals.ArchiveDirectoryFor(FrozenPortals.SnapshotRoot, world.Net.GetWorldUID().ToString());
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, id + ".portal");
        using (BinaryWriter w = new(File.Create(path)))
        {
            // The header fields are written in the order they are read back: marker, number, game
            // revision, id, empty string, then position and rotation.
            w.Write("FrozenPortal"); w.Write(24); w.Write(PortalSnapshot.GameRevision); w.Write(id); w.Write("");
            PortalArchive.Vector(w, position);
            PortalArchive.Vector(w, new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
        }
        File.SetLastWriteTimeUtc(path, System.DateTime.UtcNow.AddDays(-8));
        return path;
    }

    static void UntilCleanupReports(PortalWorld world, string before)
    {
        // Up to 100 rounds of 10 ms plus 5 frames, until LastReport changes, since cleanup
        // finishes on a worker thread.
        for (int i = 0; i < 100 && PortalCleanup.LastReport == before; i++) { System.Threading.Thread.Sleep(10); world.Frames(5); }
    }

    [Fact]
    public void CleanupRemovesTheScenesOfPortalsThatAreGone()
    {
        using PortalWorld world = PortalWorld.Build();
        world.Frames(10);
        // "9_9" stands where no portal is; "1_1" matches the exit's place and rotation, so only
        // the first is removed.
        string gone = SavedScene(world, "9_9", new Vector3(100f, 0f, 100f), Quaternion.identity);
        string kept = SavedScene(world, "1_1", PortalWorld.ExitAt, world.Exit.transform.rotation);
        string before = PortalCleanup.LastReport;
        PortalPreviewStart.Console("frozenportal cleanup");
        UntilCleanupReports(world, before);
        Assert.False(File.Exists(gone));
        Assert.True(File.Exists(kept));
        Assert.Contains("Last cleanup: removed 0 old game revision folders, 1 scenes of portals that are gone", string.Join("\n", PortalPreviewStart.Console("frozenportal status")));
    }

    [Fact]
    public void CleanupRunsByItselfTwoMinutesAfterEnteringAWorld()
    {
        using PortalWorld world = PortalWorld.Build();
        world.Frames(10);
        string gone = SavedScene(world, "9_9", new Vector3(-100f, 0f, 100f), Quaternion.identity);
        // 40 frames, 2 s, is not enough time for cleanup to run by itself.
        world.Frames(40);
        Assert.True(File.Exists(gone));
        string before = PortalCleanup.LastReport;
        // 121 s of skipped real time passes the two-minute mark.
        EngineLoop.SkipRealtime(121);
        UntilCleanupReports(world, before);
        Assert.False(File.Exists(gone));
    }

    [Fact]
    public void TheProfileSetsTheLimitsAndAMeasuredLoadLowersThem()
    {
        PortalPreviewStart.Plugin();
        PreviewConfig config = PortalPreviewPlugin.Cfg;
        (int visible, int resident, int resolution) = (config.FrozenPortalMaxVisible.Value, config.FrozenPortalMaxResident.Value, config.FrozenPortalResolution.Value);
        try
        {
            PortalPreviewStart.Console("frozenportal profile low");
            // Index 1 is the hardware profile line of the status output.
            string low = PortalPreviewStart.Console("frozenportal status")[1];
            Assert.StartsWith("Hardware profile Low: tier Low (detected ", low);
            Assert.Contains($"{SystemInfo.graphicsMemorySize} MB video memory, {SystemInfo.systemMemorySize} MB RAM, {SystemInfo.processorCount} CPU threads", low);
            Assert.Contains("resolution 512, up to 2 views, 4 resident snapshots, preview quality Medium, hidden geometry On, panorama 512", low);
            PortalPreviewStart.Console("frozenportal profile ultra");
            Assert.Contains("resolution 1536, up to 8 views, 16 resident snapshots", PortalPreviewStart.Console("frozenportal status")[1]);

            PortalPreviewStart.Console("frozenportal profile auto");
            // Only the second argument differs between these calls: 30 gives Minimal, 14 Reduced
            // and 2 Normal.
            HardwareProfile.UpdateMeasured(true, 30f, 16f, 1);
            Assert.Equal(MeasuredLoad.Minimal, HardwareProfile.Measured);
            Assert.Equal(512, HardwareProfile.PortalResolution);
            Assert.True(HardwareProfile.MaxVisiblePortals <= 3);
            // A count set by hand is used as given even while a measured load lowers the limits.
            config.FrozenPortalMaxVisible.Value = 5;
            Assert.Equal(5, HardwareProfile.MaxVisiblePortals);
            HardwareProfile.UpdateMeasured(true, 14f, 16f, 1);
            Assert.Equal(MeasuredLoad.Reduced, HardwareProfile.Measured);
            HardwareProfile.UpdateMeasured(true, 2f, 16f, 1);
            Assert.Equal(MeasuredLoad.Normal, HardwareProfile.Measured);
        }
        finally
        {
            // false ends the measured load; the profile goes back to Custom with the limits read
            // at the start.
            HardwareProfile.UpdateMeasured(false, 0f, 0f, 1);
            config.HardwareProfile.Value = HardwareProfileSetting.Custom;
            (config.FrozenPortalMaxVisible.Value, config.FrozenPortalMaxResident.Value, config.FrozenPortalResolution.Value) = (visible, resident, resolution);
        }
    }
}
