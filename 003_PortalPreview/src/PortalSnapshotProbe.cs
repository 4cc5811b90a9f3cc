/*
 * Diagnostic and check routines for portal snapshots, which write text reports and PNG images into
 * a given directory or fail through Require. The mist inspection loads an archive, lists its mist
 * draws, renders one mist mesh alone, and then renders the whole snapshot twice per view, once
 * normally and once with the static PortalSnapshot.ProbeSkipDraw filter set to drop mist meshes.
 * The two images are compared with Difference. The path and texture checks round-trip data through
 * PortalSnapshot.Save/Load and PortalArchive. Created Unity objects are gathered in an owned list
 * or destroyed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PortalPreview;

/// <summary>Render/IO checks for the shipped snapshot path: real meshes and materials,
/// a real camera and the render for which they were captured, and a full archive write
/// and read.</summary>
internal static partial class PortalSnapshotProbe {
    // Dumps the mist draws of the archive named by an environment variable, then renders the snapshot
    // with and without its mist meshes from several positions, render paths and lightings.
    private static void InspectMistArchive(string directory) {
        // The variable is split on '|' into a directory path and a name. A value without '|'
        // throws on parts[1], and the catch below records that in the report.
        var archive = Environment.GetEnvironmentVariable("PORTALPREVIEW_PROBE_MIST");
        // Without the variable the method returns before creating anything, so no report file is
        // written.
        if (string.IsNullOrEmpty(archive)) return;
        var parts = archive.Split('|');
        var lines = new List<string>();
        // The camera object and the 512x512 target are created before the try, so the finally
        // block always releases them and writes whatever lines were gathered.
        var camObject = new GameObject("Mist inspection camera");
        var target = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
        target.Create();
        try {
            using var snapshot = PortalSnapshot.Load(
                Path.GetDirectoryName(parts[0])!, parts[1], "", 30, retainLayers: true);
            // What was actually baked, before any rendering.
            bool IsMist(Mesh m) => m != null && m.name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0
                && m.name.IndexOf("demister", StringComparison.OrdinalIgnoreCase) < 0;
            // The first pass over the draws only reports what was baked. It uses no camera.
            foreach (var (mesh, material, properties, matrix) in snapshot.ProbeDraws()) {
                // Queue 2500 and above sorts after opaque geometry. Frozen meshes drawn there are
                // listed too, alongside the mist meshes.
                var ownsFrozenTexture = material != null && material.renderQueue >= 2500;
                // IsMist matches "mist" in the name but excludes "demister", so a mesh named
                // "Demister" is not mist while "MistVolume" is.
                if (!IsMist(mesh) && !(ownsFrozenTexture && mesh != null && mesh.name.StartsWith("Frozen", StringComparison.Ordinal))) continue;
                var streams = "";
                foreach (var attribute in mesh.GetVertexAttributes())
                    streams += $"{attribute.attribute}:{attribute.format}x{attribute.dimension} ";
                // Keywords are joined with commas so that a material's full keyword set fits on
                // one report line.
                var keywords = material != null ? string.Join(",", material.shaderKeywords) : "";
                lines.Add($"draw {mesh.name}: {mesh.vertexCount} vertices, bounds {mesh.bounds}, " +
                    $"streams {streams}");
                lines.Add($"  material {material?.name}, shader {material?.shader?.name} supported {material?.shader?.isSupported}, " +
                    $"queue {material?.renderQueue}, keywords [{keywords}], properties empty {properties == null || properties.isEmpty}");
                // The colour lines are written for every listed draw. The full float, vector,
                // texture and pass dump is limited to real mist meshes.
                if (material != null) {
                    foreach (var colorProperty in new[] { "_Color", "_TintColor", "_EmissionColor" })
                        if (material.HasProperty(colorProperty))
                            lines.Add($"  {colorProperty} = {material.GetColor(colorProperty)}");
                    if (IsMist(mesh)) {
                        foreach (var name in material.GetPropertyNames(MaterialPropertyType.Float)) lines.Add($"  float {name} = {material.GetFloat(name)}");
                        foreach (var name in material.GetPropertyNames(MaterialPropertyType.Vector)) lines.Add($"  vector {name} = {material.GetVector(name)}");
                        foreach (var name in material.GetPropertyNames(MaterialPropertyType.Texture)) lines.Add($"  texture {name} = {material.GetTexture(name)?.name}");
                        for (var pass = 0; pass < material.passCount; pass++)
                            lines.Add($"  pass {pass} {material.GetPassName(pass)} lightmode {material.shader.FindPassTagValue(pass, new ShaderTagId("LightMode")).name}");
                    }
                }
            }
            // The camera stays disabled, so it draws only when Render is called explicitly. Its
            // output goes into the shared target texture that Save reads back.
            var camera = camObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.targetTexture = target;
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.fieldOfView = 90f;
            camera.aspect = 1f;
            camera.nearClipPlane = 0.1f;
            // The far plane is set to the snapshot's own far distance, so baked geometry out to
            // that range is not clipped.
            camera.farClipPlane = snapshot.FarDistance;
            camera.allowHDR = false;
            // focus is the shape's centre in world space: the centre is rotated by the snapshot
            // rotation and then offset by its position.
            var focus = snapshot.Position + snapshot.Rotation * snapshot.Shape.Center;
            var forward = snapshot.Rotation * Vector3.forward;
            // This one setup serves both relit shots below. Its day and night values are blended
            // by the time fraction passed to DestinationLighting.At.
            var night = new EnvSetup {
                m_name = "Probe Mistlands", m_lightIntensityDay = 1.2f, m_lightIntensityNight = 0.15f,
                m_sunColorDay = new Color(0.9f, 0.9f, 1f), m_sunColorNight = new Color(0.25f, 0.3f, 0.5f),
                m_ambColorDay = new Color(0.4f, 0.4f, 0.45f), m_ambColorNight = new Color(0.05f, 0.05f, 0.08f),
                m_fogColorDay = new Color(0.6f, 0.62f, 0.65f), m_fogColorNight = new Color(0.04f, 0.04f, 0.06f),
                m_fogColorSunDay = Color.white, m_fogDensityDay = 0.01f, m_fogDensityNight = 0.01f,
            };
            // One baked mist mesh drawn by itself, with its own material and a plain transparent one,
            // each under the baked matrix and under the identity matrix.
            foreach (var (mesh, material, _, matrix) in snapshot.ProbeDraws()) {
                // Meshes under 100 vertices are skipped. The break at the end means only the first
                // qualifying mist mesh is drawn alone.
                if (!IsMist(mesh) || mesh.vertexCount < 100) continue;
                // The plain material reuses the mist's albedo texture and colour. Its blend
                // settings are switched to standard alpha blending with depth writes off.
                var mistMaterial = PortalProjection.SurfaceMaterial(material.GetTexture("_AlbedoMap"));
                mistMaterial.color = material.GetColor("_Color");
                mistMaterial.renderQueue = (int)RenderQueue.Transparent;
                mistMaterial.SetFloat("_Mode", 2f);
                mistMaterial.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                mistMaterial.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                mistMaterial.SetInt("_ZWrite", 0);
                // The camera sits 90 m along the portal's forward and 10 m up from the mesh's
                // bounds centre, looking back at it.
                var inFront = mesh.bounds.center + forward * 90f + Vector3.up * 10f;
                camera.transform.SetPositionAndRotation(inFront, Quaternion.LookRotation(mesh.bounds.center - inFront));
                // Only layer 30 is culled in, the same layer the RenderParams below use. The
                // queued mesh is therefore the only thing drawn over black.
                camera.cullingMask = 1 << 30;
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = Color.black;
                lines.Add($"mist draw matrix translation {matrix.GetColumn(3)}, scale {matrix.lossyScale}");
                // The four variants split two causes apart: the material (original or plain) and
                // the transform (baked matrix or identity).
                foreach (var variant in new[] { ("original", (Material: material, Matrix: matrix)),
                                                ("plain", (Material: mistMaterial, Matrix: matrix)),
                                                ("original-identity", (Material: material, Matrix: Matrix4x4.identity)),
                                                ("plain-identity", (Material: mistMaterial, Matrix: Matrix4x4.identity)) }) {
                    var name = variant.Item1;
                    var drawMaterial = variant.Item2.Material;
                    var drawMatrix = variant.Item2.Matrix;
                    // RenderMesh only queues the draw for the given camera. The explicit Render
                    // call after it is what puts the mesh into the target.
                    Graphics.RenderMesh(new RenderParams(drawMaterial) { camera = camera, layer = 30 }, mesh, 0, drawMatrix);
                    camera.Render();
                    var colors = Save(target, Path.Combine(directory, $"mist-real-mesh-{name}.png"));
                    var brightAboveZero = 0;
                    // A pixel counts once its summed channels exceed 6, which leaves out the
                    // cleared black background.
                    foreach (var color in colors) if (color.r + color.g + color.b > 6) brightAboveZero++;
                    lines.Add($"baked mist mesh drawn alone with the {name} material ({drawMaterial.shader.name}): " +
                        $"{brightAboveZero} of {colors.Length} pixels");
                }
                // The skybox clear and full culling mask are restored so that the whole-snapshot
                // renders that follow see every layer.
                camera.clearFlags = CameraClearFlags.Skybox;
                camera.cullingMask = ~0;
                Object.Destroy(mistMaterial);
                break;
            }
            // Looking back at the portal from several distances.
            foreach (var distance in new[] { 20f, 60f, 120f }) {
                camera.transform.SetPositionAndRotation(focus + forward * distance + Vector3.up * 5f,
                    Quaternion.LookRotation(-forward, Vector3.up));
                // ProbeSkipDraw is static state read by snapshot.Render. It is set to IsMist only
                // for the "without" render and is reset right after, so it cannot leak into the
                // next pair.
                PortalSnapshot.ProbeSkipDraw = null;
                snapshot.Render(camera, RenderingPath.Forward, null, retainLayers: true, PortalSnapshot.RenderContent.Scene, false);
                var withMist = Save(target, Path.Combine(directory, $"mist-real-outside-{distance:F0}.png"));
                PortalSnapshot.ProbeSkipDraw = IsMist;
                snapshot.Render(camera, RenderingPath.Forward, null, retainLayers: true, PortalSnapshot.RenderContent.Scene, false);
                var withoutMist = Save(target, Path.Combine(directory, $"mist-real-outside-{distance:F0}-without.png"));
                PortalSnapshot.ProbeSkipDraw = null;
                lines.Add($"outside {distance:F0} m: mist changes the view by {Difference(withMist, withoutMist):F4}");
            }
            // Relight is not undone between iterations, so "captured" has to come first. Each
            // later lighting replaces the one before.
            foreach (var lighting in new[] { "captured", "noon", "midnight" }) {
                // 0.5 and 0 are the time fractions this probe labels noon and midnight.
                if (lighting == "noon") snapshot.Relight(DestinationLighting.At(null, night, 0.5f));
                if (lighting == "midnight") snapshot.Relight(DestinationLighting.At(null, night, 0f));
                // Both facings are rendered on both render paths, giving 4 shot pairs per lighting
                // and 12 in all.
                foreach (var side in new[] { 1, -1 })
                foreach (var path in new[] { RenderingPath.Forward, RenderingPath.DeferredShading }) {
                    // The camera sits at the shape centre and looks along forward for side 1 or
                    // backward for side -1.
                    camera.transform.SetPositionAndRotation(focus, Quaternion.LookRotation(forward * side, Vector3.up));
                    var shot = $"{lighting}-{(side > 0 ? "front" : "back")}-{path}";
                    PortalSnapshot.ProbeSkipDraw = null;
                    snapshot.Render(camera, path, null, retainLayers: true, PortalSnapshot.RenderContent.Scene, false);
                    var with = Save(target, Path.Combine(directory, $"mist-real-{shot}.png"));
                    PortalSnapshot.ProbeSkipDraw = IsMist;
                    snapshot.Render(camera, path, null, retainLayers: true, PortalSnapshot.RenderContent.Scene, false);
                    var without = Save(target, Path.Combine(directory, $"mist-real-{shot}-without.png"));
                    PortalSnapshot.ProbeSkipDraw = null;
                    lines.Add($"{shot}: mist changes the view by {Difference(with, without):F4}");
                }
            }
        } catch (Exception ex) {
            // The whole exception, including its stack, goes into the report rather than stopping
            // the probe.
            lines.Add("inspection failed: " + ex);
        } finally {
            // This is cleared again here in case an exception left the skip filter set between a
            // pair of renders.
            PortalSnapshot.ProbeSkipDraw = null;
            target.Release();
            Object.Destroy(target);
            Object.Destroy(camObject);
            File.WriteAllLines(Path.Combine(directory, "mist-real.txt"), lines);
        }
    }

    /// <summary>
    /// Lists every particle renderer, including inactive ones, with its mode, trails, simulation
    /// space and particle count. Live ones are baked to a mesh so their vertex coordinates can be
    /// measured.
    /// </summary>
    private static void DumpParticleRenderers(string directory) {
        var lines = new List<string>();
        // Utils.GetMainCamera is tried first and Camera.main is the fallback. With neither, every
        // renderer is reported as "not baked".
        var workCamera = Utils.GetMainCamera() ?? Camera.main;
        foreach (var renderer in Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
            var particles = renderer.GetComponent<ParticleSystem>();
            var bakeAndMeasure = "not baked";
            // Baking is attempted only for renderers that are active, enabled and currently hold
            // particles.
            if (workCamera != null && renderer.gameObject.activeInHierarchy && renderer.enabled &&
                particles != null && particles.particleCount > 0) {
                var mesh = new Mesh();
                try {
                    renderer.BakeMesh(mesh, workCamera);
                    var maxCoordinate = 0f;
                    var nonFinite = 0;
                    foreach (var vertex in mesh.vertices) {
                        var value = Mathf.Max(Mathf.Abs(vertex.x), Mathf.Max(Mathf.Abs(vertex.y), Mathf.Abs(vertex.z)));
                        // Coordinates that are NaN, infinite or beyond 1,000,000 are counted as
                        // abnormal and kept out of the largest-coordinate figure.
                        if (float.IsNaN(value) || float.IsInfinity(value) || value > 1_000_000f) nonFinite++;
                        else maxCoordinate = Mathf.Max(maxCoordinate, value);
                    }
                    bakeAndMeasure = $"{mesh.vertexCount} vertices, {nonFinite} abnormal, largest normal {maxCoordinate:F0}";
                } finally {
                    // The temporary mesh is destroyed even if BakeMesh throws.
                    Object.Destroy(mesh);
                }
            }
            lines.Add($"{renderer.name}: mode {renderer.renderMode}, trails {particles != null && particles.trails.enabled}, " +
                $"trail material {renderer.trailMaterial != null}, space {(particles != null ? particles.main.simulationSpace.ToString() : "-")}, " +
                $"particles {(particles != null ? particles.particleCount : 0)}, active {renderer.gameObject.activeInHierarchy && renderer.enabled}; {bakeAndMeasure}");
        }
        File.WriteAllLines(Path.Combine(directory, "particle-renderers.txt"), lines);
    }

    // A mod manager's profile keeps the BepInEx folder deeper than a plain install does, so a scene is
    // saved and loaded under a long root, and the revision folder naming and migration are checked there.
    private static void VerifyLongCachePath(string directory, List<Object> owned, Shader shader, int layer) {
        // The root is padded with 'p' so the full root comes to 102 characters. For example, a
        // 40-character directory gets 61 p's plus a separator. A directory of 101 characters or
        // more still gets one 'p'.
        var longRoot = Path.Combine(directory, new string('p', Math.Max(1, 102 - directory.Length - 1)));
        var cache = Path.Combine(longRoot, "cache", "PortalPreview", "PortalSnapshots");
        var revisionDir = FrozenPortals.ArchiveDirectoryFor(cache, "2140684802");
        // The test floor sits 9,500 m up, away from other scene content.
        var at = new Vector3(0f, 9_500f, 0f);
        var material = new Material(shader) { color = new Color(0.3f, 0.5f, 0.2f) };
        owned.Add(material);
        var scene = Cube("Long path test floor", at + new Vector3(0f, -0.1f, 0f), new Vector3(20f, 0.2f, 20f), material, owned);
        string? error = null;
        // The captured snapshot is disposed before Load, so the read goes back to disk rather than
        // to the object in memory.
        using (var written = PortalSnapshot.Capture(at, Quaternion.identity, 32f, layer, new[] { scene }, null, null)) {
            // The exception is turned into a message so that Require reports the failure with its
            // type, instead of the probe aborting.
            try { written.Save(revisionDir, "41:42", "43:44"); } catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; }
        }
        Require(error == null, $"a scene saves under a {longRoot.Length}-character BepInEx folder like a mod manager profile's: {error}");
        using (var read = PortalSnapshot.Load(revisionDir, "41:42", "43:44", layer, retainLayers: true))
            Require(read.MeshCount == 1, "and loads back from there");
        // Every blob written under the long root must have a 32-character name.
        foreach (var file in Directory.GetFiles(Path.Combine(revisionDir, "blobs"), "*.bin"))
            Require(Path.GetFileNameWithoutExtension(file).Length == 32, "blob files are named by 32 hex digits: " + Path.GetFileName(file));
        // A folder named with the full game revision, holding a marker file, stands in for an
        // older cache layout.
        var legacy = Path.Combine(cache, "999", PortalSnapshot.GameRevision);
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "marker.txt"), "kept");
        var migrated = FrozenPortals.ArchiveDirectoryFor(cache, "999");
        // The migration passes only if the folder now carries the short revision name, the marker
        // moved with it and the long-named folder is gone.
        Require(Path.GetFileName(migrated) == PortalSnapshot.RevisionFolder && File.Exists(Path.Combine(migrated, "marker.txt")) && !Directory.Exists(legacy),
            "a snapshot folder under the full revision name is renamed to the short one");
        // The other revision is picked so that it starts differently from the current one, so
        // IsRevisionFolder must reject it.
        var oldRevision = PortalSnapshot.GameRevision.StartsWith("0123456789ab", StringComparison.Ordinal) ? "fedcba987654" : "0123456789ab";
        Require(PortalSnapshot.IsRevisionFolder(PortalSnapshot.RevisionFolder, PortalSnapshot.GameRevision) &&
            PortalSnapshot.IsRevisionFolder(PortalSnapshot.GameRevision, PortalSnapshot.GameRevision) &&
            !PortalSnapshot.IsRevisionFolder(oldRevision, PortalSnapshot.GameRevision),
            "the cleanup keeps this revision's folder under either name and no other");
    }

    // The fallback for a texture the destination does not have: the archive writes the texture
    // embedded and restores it from its pixels.
    private static void VerifyPortableTextureFallback(string directory) {
        var archivePath = Path.Combine(directory, "texture-fallback-archive");
        // The unique name means no loaded game texture can match it once the original is
        // destroyed, which forces the embedded path.
        var original = new Texture2D(4, 4, TextureFormat.RGBA32, false) {
            name = "Portal fallback probe " + Guid.NewGuid().ToString("N"),
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        var colors = new Color32[16];
        // Each of the 16 pixels gets distinct channel values, for example pixel 3 gets (39, 234,
        // 15, 255), so a reordered or flipped restore would show up in the difference.
        for (var i = 0; i < colors.Length; i++) colors[i] = new Color32((byte)(i * 13), (byte)(255 - i * 7), (byte)(i * 5), 255);
        original.SetPixels32(colors);
        original.Apply();
        byte[] record;
        try {
            using var bytes = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the writer is disposed and flushed,
            // so ToArray sees the full record.
            using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, leaveOpen: true))
                new PortalArchive(archivePath, new List<Object>()).WriteTexture(writer, original);
            record = bytes.ToArray();
        } finally {
            // The original is destroyed before reading, so the restore has to come from the
            // embedded pixels.
            Object.DestroyImmediate(original);
        }
        var owned = new List<Object>();
        try {
            using var input = new BinaryReader(new MemoryStream(record));
            var restored = new PortalArchive(archivePath, owned).ReadTexture(input) as Texture2D;
            Require(restored != null && restored.width == 4 && restored.height == 4, "embedded fallback restores a game texture that is no longer loaded");
            Require(Difference(colors, ReadTexturePixels(restored!)) < 0.01, "embedded game-texture fallback preserves its pixels");
        } finally {
            // Anything the archive created while reading was registered in owned and is destroyed
            // here.
            foreach (var item in owned) Object.DestroyImmediate(item);
        }
    }

    /// <summary>
    /// Builds a scaled cube with the given material and registers it in owned for cleanup. Its
    /// collider is removed so that only the renderer remains.
    /// </summary>
    private static Renderer Cube(string name, Vector3 position, Vector3 scale, Material material, List<Object> owned) {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        owned.Add(go);
        go.name = name;
        go.transform.position = position;
        go.transform.localScale = scale;
        Object.Destroy(go.GetComponent<Collider>());
        var renderer = go.GetComponent<Renderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    /// <summary>The opening corners belong at the image corners.</summary>
    private static void VerifyProjection(Camera camera, Vector3 center) {
        // The offsets are half the opening's width and height around center. Both corners must
        // land within 0.001 of viewport (0,0) and (1,1).
        var topLeft = camera.WorldToViewportPoint(center + new Vector3(-0.825f, -1.225f, 0f));
        var bottomRight = camera.WorldToViewportPoint(center + new Vector3(0.825f, 1.225f, 0f));
        Require(Mathf.Abs(topLeft.x) < 0.001f && Mathf.Abs(topLeft.y) < 0.001f &&
            Mathf.Abs(bottomRight.x - 1f) < 0.001f && Mathf.Abs(bottomRight.y - 1f) < 0.001f,
            "opening corners map to image corners");
    }

    /// <summary>Writes the depth of the frame's rim vertices: percentiles over the whole rim,
    /// the range in each 30 degree sector and the count in each 5 cm band.</summary>
    private static void MeasureFrameRim(string directory, Transform frame, Vector3 portalBase, Mesh mesh, Mesh opening) {
        // Vertex positions are taken in the frame's local space and moved to world space, then
        // made relative to portalBase, so z is depth from the portal base.
        var vertices = ReadPositions(mesh);
        var measure = opening.vertices;
        var rim = new List<float>();
        // Nearest-rank percentile over the sorted rim. With 21 values, fraction 0.05 gives index
        // round(1.0) = 1. An empty rim gives NaN.
        float At(float fraction) => rim.Count == 0 ? float.NaN :
            rim[Mathf.Clamp(Mathf.RoundToInt(fraction * (rim.Count - 1)), 0, rim.Count - 1)];
        // Position along the rim in 12 sectors: a pit on one flank is invisible in the whole-rim percentiles.
        var sectorMin = new float[12];
        var sectorMax = new float[12];
        // A sector that receives no vertex keeps float.MinValue as its maximum, which is how the
        // report detects an empty sector.
        for (var i = 0; i < 12; i++) { sectorMin[i] = float.MaxValue; sectorMax[i] = float.MinValue; }

        var bandMin = float.MaxValue;
        var bandMax = float.MinValue;
        foreach (var vertex in vertices) {
            var local = frame.TransformPoint(vertex) - portalBase;
            bandMin = Mathf.Min(bandMin, local.z);
            bandMax = Mathf.Max(bandMax, local.z);
            // Radius and angle are measured around a point raised by the wood shape's centre
            // height, not around the base.
            var radius = new Vector2(local.x, local.y - PortalShape.Wood.CenterHeight);
            var angle = Mathf.Atan2(radius.y, radius.x);
            // The opening's boundary vertex nearest in angle gives the rim's radius at that angle.
            var best = float.MaxValue;
            var scale = 1f;
            // The search starts at index 1, so measure[0] never serves as a reference.
            for (var i = 1; i < measure.Length; i++) {
                var delta = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg,
                    Mathf.Atan2(measure[i].y, measure[i].x) * Mathf.Rad2Deg));
                if (delta < best) { best = delta; scale = new Vector2(measure[i].x, measure[i].y).magnitude; }
            }
            // A vertex is kept as rim when its radius is 0.95 to 1.15 times the opening's. For
            // example, a radius of 1.0 against a scale of 0.9 gives 1.11 and is kept. The negated
            // test also drops a NaN fraction.
            var fraction = radius.magnitude / scale;
            if (!(fraction >= 0.95f && fraction <= 1.15f)) continue;
            rim.Add(local.z);
            // Repeat maps negative angles into 0..360, so -90 degrees becomes 270 and lands in
            // sector 9.
            var sector = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(angle * Mathf.Rad2Deg, 360f) / 30f), 0, 11);
            sectorMin[sector] = Mathf.Min(sectorMin[sector], local.z);
            sectorMax[sector] = Mathf.Max(sectorMax[sector], local.z);
        }
        // The rim is sorted so that At can index percentiles directly.
        rim.Sort();
        var report = new List<string> {
            $"frame vertices {vertices.Length}, z {bandMin:F3}..{bandMax:F3}; picture plane now at z {PortalShape.Wood.FrontPlane:F3}",
            $"rim vertices {rim.Count}: min {At(0f):F3}, p5 {At(.05f):F3}, p25 {At(.25f):F3}, median {At(.5f):F3}, " +
            $"p75 {At(.75f):F3}, p95 {At(.95f):F3}, max {At(1f):F3}",
        };
        var min = float.MaxValue;
        var max = float.MinValue;
        for (var i = 0; i < 12; i++) {
            if (sectorMax[i] == float.MinValue) { report.Add($"  sector {i * 30}-{i * 30 + 30} deg: no rim vertices"); continue; }
            report.Add($"  sector {i * 30}-{i * 30 + 30} deg: z {sectorMin[i]:F3}..{sectorMax[i]:F3}");
            // min is the smallest of the sectors' maximum depths, and max is the largest of their
            // minimum depths. Both are taken over non-empty sectors only.
            min = Mathf.Min(min, sectorMax[i]);
            max = Mathf.Max(max, sectorMin[i]);
        }
        report.Add($"rim front edge everywhere at or beyond z {min:F3}; back edge everywhere at or beyond z {max:F3}");
        // Bands start at the minimum rounded down to a 0.05 step, for example -0.123 becomes
        // -0.15, and continue until they pass the maximum.
        var q = Mathf.Floor(At(0f) * 20f) / 20f;
        while (rim.Count > 0 && q <= At(1f)) {
            var inBand = rim.FindAll(v => v >= q && v < q + 0.05f).Count;
            report.Add($"  z {q:F2}..{q + 0.05f:F2}: {inBand}");
            q += 0.05f;
        }
        // The report is written even when the rim is empty. In that case the percentiles read NaN
        // and no band lines appear.
        File.WriteAllLines(Path.Combine(directory, "wood-rim-depth.txt"), report);
    }
}
