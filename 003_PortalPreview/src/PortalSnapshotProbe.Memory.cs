/*
 * Builds a memory test for portal snapshots as a series of actions that the caller runs in the
 * order yielded. The first action fills a scene with large generated textures. Later actions
 * capture, save and reload a snapshot of that scene, then keep several snapshots loaded at once.
 * The last action frees everything and restores the hidden-geometry setting. All actions share one
 * Cycle object, which holds the scene objects, the loaded snapshots and the report lines.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace PortalPreview;

internal static partial class PortalSnapshotProbe {
  static IEnumerable<Action> MemoryStages(string directory) {
    var c = new Cycle {
      directory = directory,
      lines = new List<string> {
        $"{SystemInfo.graphicsDeviceName}, {SystemInfo.graphicsDeviceType}"
      }
    };
    c.report = Path.Combine(c.directory, "memory.txt");
    c.owned = new List<UnityEngine.Object>();
    c.sources = new List<Renderer>();
    c.resident = new List<PortalSnapshot>();
    c.archive = Path.Combine(c.directory, "memory-archives");
    c.origin = new Vector3(0f, 9000f, 0f);
    // Saved here so the last stage can restore it, because the first stage switches it off.
    c.savedMode = PortalPreviewPlugin.Cfg.HiddenGeometry.Value;

    yield return () => {
      PortalPreviewPlugin.Cfg.HiddenGeometry.Value = HiddenGeometryMode.Off;
      // Uses the environment value only when it parses as a positive integer; otherwise the count
      // is 200.
      var textureCount = int.TryParse(Environment.GetEnvironmentVariable("PORTALPREVIEW_HD_TEXTURES"), out var requested) && requested > 0 ? requested : 200;
      Directory.CreateDirectory(c.archive);
      var shader = PortalProjection.FindShader("Standard");
      c.sources.Add(Cube("Ground", c.origin + new Vector3(0f, -0.1f, 5f), new Vector3(30f, 0.2f, 30f), new Material(shader) { color = Color.grey }, c.owned));
      c.Line("before the scene: " + Describe());
      byte[] template = null; var random = new System.Random(7);
      for (var i = 0; i < textureCount; ++i) {
        var texture = new Texture2D(4096, 4096, TextureFormat.DXT5, true) { name = "HD pack " + i };
        // One random buffer the size of the full mip chain is made once and reused for every
        // texture.
        if (template == null) { template = new byte[texture.GetRawTextureData<byte>().Length]; random.NextBytes(template); }
        // Flipping byte i gives each texture different contents without allocating a new buffer.
        template[i] ^= 255;
        // Apply(false, true) marks the texture as no longer readable, which drops its CPU-side
        // copy.
        texture.LoadRawTextureData(template); texture.Apply(false, true); c.owned.Add(texture);

        var material = new Material(shader) { mainTexture = texture }; c.owned.Add(material);
        // Places ten cubes per row; for i = 23, x = -10 + 3*2 = -4 and y = 0.5 + 2*1.2 = 2.9.
        c.sources.Add(Cube(texture.name, c.origin + new Vector3(-10f + (i % 10) * 2f, .5f + (i / 10) * 1.2f, 12f), new Vector3(1.5f, 1f, .3f), material, c.owned));
      }
      // Shifting right by 20 turns the byte budget into megabytes.
      c.Line($"{textureCount} 4096 DXT5 textures, save budget {PortalArchive.NewTextureCopyBudget >> 20} MB: {Describe()}");
    };
    for (var attempt = 1; attempt <= 8; ++attempt) {
      // Copied on each pass because every lambda would otherwise read the shared loop variable,
      // which is 9 by the time the stages run.
      var number = attempt;
      yield return () => {
        var stopwatch = Stopwatch.StartNew();
        int copies;
        using (var snapshot = PortalSnapshot.Capture(c.origin, Quaternion.identity, 32f, 30, c.sources.ToArray())) {
          snapshot.Save(c.archive, "memory", "exit");
          copies = snapshot.DeferredTextureCopies;
        }
        c.Line($"cycle {number} saved in {stopwatch.Elapsed.TotalMilliseconds:F0} ms, {copies} copies left: {Describe()}");
      };
      yield return () => {
        using (PortalSnapshot.Load(c.archive, "memory", "exit", 30, true)) {}
        c.Line($"cycle {number} loaded with the game's textures and disposed: {Describe()}");
      };
      yield return () => {
        // The finally block resets the flag even if Load throws, so later loads use the game's
        // textures again.
        PortalArchive.ProbeForcePortableTextures = true;
        try { using (PortalSnapshot.Load(c.archive, "memory", "exit", 30, true)) {} }
        finally { PortalArchive.ProbeForcePortableTextures = false; }
        Settle(); c.Line($"cycle {number} loaded from the copies and disposed: {Describe()}");
      };
    }
    for (var attempt = 1; attempt <= 4; ++attempt) {
      var number = attempt;
      yield return () => {
        PortalArchive.ProbeForcePortableTextures = true;
        try { c.resident.Add(PortalSnapshot.Load(c.archive, "memory", "exit", 30, true)); }
        finally { PortalArchive.ProbeForcePortableTextures = false; }
        c.Line($"{number} scenes kept loaded from the copies: {Describe()}");
      };
    }
    yield return c.DisposeResident;
    yield return () => { Settle(); c.Line($"a frame later: {Describe()}");
      long size = 0; foreach (var file in new DirectoryInfo(c.archive).GetFiles("*", SearchOption.AllDirectories)) size += file.Length;
      c.Line($"archive on disk: {Gb(size)}");
      PortalPreviewPlugin.Cfg.HiddenGeometry.Value = c.savedMode;
      // Unity's bool check skips objects that are already destroyed.
      foreach (var item in c.owned) if (item) UnityEngine.Object.DestroyImmediate(item);
      File.WriteAllLines(Path.Combine(directory, "metrics.txt"), c.lines);
    };
  }

  sealed class Cycle {
    public List<string> lines;
    public string report;
    public List<UnityEngine.Object> owned;
    public List<PortalSnapshot> resident;
    public HiddenGeometryMode savedMode;
    public string directory;
    public List<Renderer> sources;
    public Vector3 origin;
    public string archive;
    public void Line(string line) {
      // Rewrites the whole report on every line, so the file stays complete if a later stage
      // throws.
      lines.Add($"{DateTime.Now:HH:mm:ss} {line}"); File.WriteAllLines(report, lines);
      // 12L << 30 is 12 GiB; throwing here stops the run once Unity's total allocated memory goes
      // past it.
      if (Profiler.GetTotalAllocatedMemoryLong() > 12L << 30) throw new InvalidOperationException("Stopped: Unity's native memory passed 12 GB.");
    }
    public void DisposeResident() {
      foreach (var snapshot in resident) snapshot.Dispose();
      resident.Clear();
      Line("resident scenes disposed");
    }
  }
}
