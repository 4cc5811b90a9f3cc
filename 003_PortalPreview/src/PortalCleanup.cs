using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PortalPreview;

// Cleanup, run in the background some time after a world is entered:
//   - on the host, scenes whose portal is no longer in the world, and legacy scenes that a
//     current scene of the same portal has replaced,
//   - folders of old game revisions, and the blob files that nothing references any more.
// Every file it touches is under the same lock the writer uses.
internal static class PortalCleanup
{
    internal sealed class Report
    {
        public int Revisions;
        public int Manifests;
        public int Blobs;
        public int Unchanged;   // folders unchanged since the last cleanup, not read again
        public long Bytes;
        public bool Aborted;
        public bool NotHost;
        public string Error;

        public override string ToString()
        {
            if (Error != null) return "cleanup failed: " + Error;
            return $"removed {Revisions} old game revision folders, {Manifests} scenes of " +
                   $"portals that are gone and {Blobs} unused " +
                   $"blobs, {Bytes / 1048576f:F0} MB" +
                   (Unchanged > 0 ? $"; {Unchanged} folders unchanged since the last cleanup, not read" : "") +
                   (Aborted ? "; a scene was saved meanwhile, the rest waits for the next run" : "") +
                   (NotHost ? "; scenes of portals that are gone are only removed on the host" : "");
        }
    }
    internal static readonly TimeSpan ManifestAge = TimeSpan.FromDays(7);
    internal static readonly TimeSpan BlobGrace = TimeSpan.FromHours(1);

    internal static readonly object Gate = new();
    private const float StartDelay = 120f;
    private static float _startAt;
    private static bool _ran;
    private static ZNet _world;
    private static volatile Report _finished;
    private static volatile bool _running;

    internal static string LastReport { get; private set; }

    internal static void Tick(string directory, bool busy)
    {
        // The worker thread only hands its report over; logging happens here on the game thread.
        if (_finished != null) { LastReport = _finished.ToString(); PortalPreviewPlugin.Diag("[portal preview] " + LastReport); _finished = null; }
        // Leaving or switching worlds changes ZNet.instance, which resets the schedule so each
        // world gets one cleanup after its own delay.
        if (_world != ZNet.instance) { _world = ZNet.instance; _ran = false; _startAt = 0; } // a different world
        if (_ran) return;
        if (_startAt == 0) _startAt = Time.realtimeSinceStartup + StartDelay;
        // The delay is counted from the first tick in this world, and a busy frame only postpones
        // the start, it never skips it.
        if (Time.realtimeSinceStartup < _startAt || busy) return;
        Start(directory);
    }

    internal static void Start(string directory)
    {
        _ran = true;
        // A second call while a run is still on its thread only marks this world as done; the
        // running pass reports for it.
        if (_running) return;
        _running = true;
        var report = new Report();
        try
        {
            // a client never decides what is removed: it has no list of which portals the
            // world has, and it must not guess from the ones that streamed in.
            report.NotHost = ZNet.instance == null || !ZNet.instance.IsServer();
            if (!report.NotHost && ZDOMan.instance != null)
                report.Manifests = PruneManifests(directory, LivePortals(), DateTime.UtcNow, ManifestAge, ref report.Bytes);
            // Runs on the game thread before the worker starts, so the index is dropped before any
            // blob collection reads it.
            if (report.Manifests > 0) FrozenPortals.ForgetArchiveIndex(); // the index no longer names what was removed
        }
        catch (Exception e) { report.Error = e.Message; _finished = report; _running = false; return; }
        // Read on the game thread, since the worker must not touch game or plugin state.
        string root = FrozenPortals.SnapshotRoot, rev = PortalSnapshot.GameRevision;
        new System.Threading.Thread(() => { // off the game thread
            try { CollectGarbage(root, rev, DateTime.UtcNow, BlobGrace, report); }
            catch (Exception e) { report.Error = e.Message; }
            _finished = report; _running = false;
        }) { IsBackground = true, Name = "PortalPreview cleanup", Priority = System.Threading.ThreadPriority.BelowNormal }.Start();
    }

    // every portal of the world, plus the ones loaded in the scene
    private static List<(Vector3, Quaternion)> LivePortals()
    {
        var live = new List<(Vector3, Quaternion)>();
        foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
            live.Add((zdo.GetPosition(), zdo.GetRotation()));
        // Both sources are needed: the world list may lack portals that were just built, and
        // duplicates only cost a little extra matching.
        foreach (var tw in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            live.Add((tw.transform.position, tw.transform.rotation));
        return live;
    }

    internal static int PruneManifests(string directory, IList<(Vector3 pos, Quaternion rot)> live,
                                       DateTime nowUtc, TimeSpan minimumAge, ref long bytes)
    {
        if (!Directory.Exists(directory)) return 0;
        int removed = 0;
        lock (Gate)
            foreach (string file in Directory.GetFiles(directory, "*.portal*")) // .portal and .portal.legacy
            {
                var info = new FileInfo(file);
                // Files written within the last ManifestAge are kept whatever they show, so a
                // scene saved for a portal not yet in the lists survives.
                if (nowUtc - info.LastWriteTimeUtc < minimumAge) continue; // too recent
                // An unreadable or foreign file is never deleted, only skipped.
                if (!ReadHeader(file, out int version, out Vector3 pos, out Quaternion rot)) continue;
                bool alive = false;
                foreach (var (p, r) in live)
                    if ((p - pos).sqrMagnitude <= 0.25f && Quaternion.Angle(r, rot) <= 1f)
                        { alive = true; break; }
                // a portal that is still there keeps its scene, unless this is a legacy file
                // that a current file of the same portal has replaced
                bool older = false;
                // A legacy file goes only when its current file exists, is version 24 or newer,
                // and describes the same portal; otherwise the legacy file stays the portal's
                // scene.
                if (alive && file.EndsWith(".portal.legacy", StringComparison.Ordinal))
                {
                    // "x.portal.legacy" becomes "x.portal".
                    string current = file.Substring(0, file.Length - ".legacy".Length);
                    older = File.Exists(current)
                            && ReadHeader(current, out int currentVersion, out Vector3 currentPos, out Quaternion currentRot)
                            && currentVersion >= 24 && (currentPos - pos).sqrMagnitude <= 0.25f
                            && Quaternion.Angle(currentRot, rot) <= 1f;
                }
                if (alive && !older) continue;
                bytes += info.Length;
                File.Delete(file);
                // Legacy files have no fingerprint of their own; the one beside the current file
                // still belongs to it.
                if (file.EndsWith(".portal", StringComparison.Ordinal))
                {
                    // its fingerprint file goes with it
                    string fingerprintPath = SceneFingerprint.FilePath(file);
                    if (File.Exists(fingerprintPath)) File.Delete(fingerprintPath);
                }
                removed++;
            }
        return removed;
    }

    private static bool ReadHeader(string path, out int version, out Vector3 position, out Quaternion rotation)
    {
        // Header order: marker, version, three strings skipped, position, one skipped float, then
        // the rotation as x, y, z, w.
        version = 0; position = default; rotation = default;
        try
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (r.ReadString() != "FrozenPortal") return false;
            version = r.ReadInt32();
            r.ReadString(); r.ReadString(); r.ReadString();
            position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            r.ReadSingle(); rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // A NaN position or rotation could never match a live portal and would get the file
            // deleted, so it counts as unreadable.
            return !float.IsNaN(position.x) && !float.IsNaN(rotation.w);
        }
        catch { return false; }
    }

    internal static void CollectGarbage(string root, string currentRevision, DateTime nowUtc, TimeSpan grace, Report report)
    {
        if (!Directory.Exists(root)) return;
        foreach (string worldFolder in Directory.GetDirectories(root))
        {
            foreach (string folder in Directory.GetDirectories(worldFolder))
            {
                string name = Path.GetFileName(folder);
                // Only the current revision folder is kept and collected; every other folder under
                // a world folder is deleted as an old revision.
                if (PortalSnapshot.IsRevisionFolder(name, currentRevision))
                {
                    try
                    {
                        // Collection takes Gate itself, so a scene written meanwhile sets Aborted
                        // and the rest waits for the next run.
                        var result = BlobCollection.Collect(folder, nowUtc, grace, Gate);
                        report.Blobs += result.Blobs; report.Bytes += result.Bytes;
                        if (result.Skipped) report.Unchanged += 1;
                        if (result.Aborted) report.Aborted = true;
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                        // the other folders still get their turn
                        report.Error ??= $"{Path.GetFileName(worldFolder)}: {e.Message}";
                    }
                }
                else
                {
                    // a whole old game revision
                    long size = 0;
                    // Sizes are summed before the delete, as nothing is left to measure
                    // afterwards.
                    foreach (string f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        size += new FileInfo(f).Length;
                    Directory.Delete(folder, recursive: true);
                    report.Revisions++;
                    report.Bytes += size;
                }
            }
            // anything emptied above, so the next visit leaves nothing to find
            if (Directory.GetFileSystemEntries(worldFolder).Length == 0) Directory.Delete(worldFolder);
        }
        // the fast-loading folder beside the root, once nothing is left in it
        string fast = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(root))!, "FastLoading");
        // Only removed when no file remains anywhere below it; empty subfolders alone do not keep
        // it.
        if (Directory.Exists(fast) && Directory.GetFileSystemEntries(fast, "*", SearchOption.AllDirectories).Length == 0)
            Directory.Delete(fast, true);
    }
}
