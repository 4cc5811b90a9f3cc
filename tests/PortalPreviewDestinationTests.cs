using System.IO;
using System.Linq;
using PortalPreview;
using UnityEngine;
using Xunit;

/// <summary>Issue 5: a linked portal's destination captured, saved, loaded, shown, and kept up to date.</summary>
public class PortalPreviewDestinationTests
{
    static string Status() => string.Join("\n", PortalPreviewStart.Console("frozenportal status"));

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
        var logged = PortalWorld.Logged(world.VisitExit);
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes, 16 unique / 16 placed vertices"));
        Assert.True(File.Exists(world.ExitArchive));
        Assert.StartsWith(Path.Combine(Start.Root, "cache", "PortalPreview", "PortalSnapshots", world.Net.GetWorldUID().ToString()), world.ExitArchive);
    }

    [Fact]
    public void TheSavedSceneIsLoadedFromDiskAndShownInTheOpening()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        Assert.Contains("showing 1 portal views with frozen lighting: 1:2 using 1:1 (4 meshes", Status());

        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.Frames(100); });
        Assert.Contains(logged, line => line.Contains("Loaded 1:1 (") && line.Contains("from disk"));
        Assert.Contains("exit snapshot ready (4 meshes)", Status());
    }

    [Fact]
    public void ViewsShowOnApproachOrAlways()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        PortalPreviewPlugin.Cfg.FrozenPortalApproachRadius.Value = 15f;
        Vector3 away = new(0f, 0f, 18f);
        world.Player.transform.position += away;
        world.Camera.transform.position += away;
        world.Camera.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
        world.Frames(60);
        Assert.Contains("outside the configured approach radius", Status());
        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = true;
        world.Frames(20);
        Assert.Contains("exit snapshot ready (4 meshes)", Status());
        PortalPreviewPlugin.Cfg.FrozenPortalAlwaysVisible.Value = false;
    }

    [Fact]
    public void ADamagedArchiveIsRejectedAndThePortalCapturedAgain()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        byte[] bytes = File.ReadAllBytes(world.ExitArchive);
        for (int i = 60; i < bytes.Length; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(world.ExitArchive, bytes);
        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.Frames(100); });
        Assert.Contains(logged, line => line.Contains("Ignoring 1:1 snapshot: no saved scene matches the real portal"));
        Assert.Contains("exit capture failed", Status());

        logged = PortalWorld.Logged(world.VisitExit);
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes"));
    }

    [Fact]
    public void TheBlobLimitBoundsEachPieceOfASavedScene()
    {
        using PortalWorld world = Visited();
        world.ReturnToEntry();
        PortalPreviewPlugin.Cfg.LimitBlobSize.Value = false;
        Assert.Equal(PortalArchiveStorage.UnlimitedBlobBytes, PortalArchiveStorage.MaxBlobBytes);
        PortalPreviewPlugin.Cfg.LimitBlobSize.Value = true;
        Assert.Equal(PortalArchiveStorage.DefaultMaxBlobBytes, PortalArchiveStorage.MaxBlobBytes);
        try
        {
            PortalArchiveStorage.MaxBlobBytes = 1024;
            var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal clear"); world.Frames(100); });
            Assert.Contains(logged, line => line.Contains("Cannot load 1:1; retaining file: Portal blob is missing or corrupt"));
        }
        finally { PortalArchiveStorage.MaxBlobBytes = PortalArchiveStorage.DefaultMaxBlobBytes; }
    }
}

/// <summary>Issue 5: when a portal's saved scene is replaced, and what is cleaned up.</summary>
public class PortalPreviewUpdateTests
{
    static PortalWorld Visited(SnapshotUpdates updates)
    {
        PortalWorld world = PortalWorld.Build();
        PortalPreviewPlugin.Cfg.SnapshotUpdates.Value = updates;
        world.Frames(100);
        world.VisitExit();
        return world;
    }

    static string Leaving(PortalWorld world, System.Action before = null)
    {
        before?.Invoke();
        return PortalWorld.Logged(world.ReturnToEntry).Single(line => line.Contains("Leaving 1:1 ("));
    }

    [Fact]
    public void EveryTripRecapturesOnLeavingButNotWithinTwoMinutesOfACaptureSinceArrival()
    {
        using PortalWorld world = Visited(SnapshotUpdates.EveryTrip);
        Assert.EndsWith("Leaving 1:1 (EveryTrip): saved scene kept, captured 6 s ago, since you arrived", Leaving(world));
        world.VisitExit();
        Assert.EndsWith("captured under the loading screen, every trip", Leaving(world, () => EngineLoop.SkipRealtime(121)));
    }

    [Fact]
    public void WhenChangedRecapturesOnlyAfterSomethingAroundThePortalChanged()
    {
        using PortalWorld world = Visited(SnapshotUpdates.WhenChanged);
        Assert.EndsWith("saved scene kept, nothing around it was built, removed or dug since its last capture", Leaving(world));
        world.VisitExit();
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
        var logged = PortalWorld.Logged(() => { PortalPreviewStart.Console("frozenportal refresh"); world.Frames(600); });
        Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2"));
    }

    [Fact]
    public void ACaptureOverTheSizeLimitIsTriedAgainWithASmallerRadius()
    {
        PortalPreviewPlugin.Cfg.FrozenPortalRadius.Value = 64f;
        PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value = 100000;
        try
        {
            using PortalWorld world = PortalWorld.Build();
            GameObject big = PortalWorld.Thing("big", PortalWorld.ExitAt + new Vector3(0f, 0f, 56f), Color.gray);
            world.FarFromExit.Add(big);
            Mesh mesh = big.GetComponent<MeshFilter>().sharedMesh;
            mesh.vertices = Enumerable.Range(0, 100002).Select(i => new Vector3(i % 300 * 0.01f, i / 300 * 0.01f, 0f)).ToArray();
            mesh.triangles = Enumerable.Range(0, 100000).ToArray()[..99999];
            mesh.RecalculateBounds();
            var logged = PortalWorld.Logged(() => { world.Frames(100); world.VisitExit(); });
            Assert.Contains(logged, line => line.Contains("Portal 1:1 could not be captured: Snapshot needs 100,018 unique vertices; Max unique vertices is 100,000.")
                && line.EndsWith("Trying again with a 48 m radius."));
            Assert.Contains(logged, line => line.Contains("Captured loaded exit 1:1 -> 1:2: 4 meshes"));
        }
        finally
        {
            PortalPreviewPlugin.Cfg.FrozenPortalMaxUniqueVertices.Value = 8000000;
        }
    }
}
