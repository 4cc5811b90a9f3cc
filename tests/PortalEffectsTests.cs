/*
 * Exercises how PortalPreview changes the game's portal effects and draws its frozen portal views.
 * Simple tests build a portal by hand with GamePortal, whose AddEffect gives it a _target_found
 * hierarchy, and read its light, particle colours and renderer flags. Scene tests use Shown, which
 * builds a snowy PortalWorld and makes the round trip so the entry's view opens. Shown then
 * reaches the plug-in's private per-portal views and snapshots by reflection on FrozenPortals,
 * keyed by ZDOID. Settings live on the shared PortalPreviewPlugin.Cfg, so every test that changes
 * one puts it back in finally, to the values the other tests expect at their start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PortalPreview;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The portal's own effects: glow colour, the game's flames and fog, atmosphere, edge, build guides, lighting, diagnostics.</summary>
public class PortalEffectsTests
{
    [Fact]
    public void GlowColourTintsEveryPortalAtOnceAndTheGameColoursComeBack()
    {
        PortalPreviewStart.Plugin();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        ZNet net = Start.Spawn<ZNet>();
        // The early portal exists before custom glow is turned on and the late one after it, so
        // both retinting live portals and tinting new ones are checked. The runes' colour is
        // recorded to prove that it comes back.
        TeleportWorld early = GamePortal(new Vector3(0f, 0f, 0f), "glow"), late = null;
        Color runes = early.m_colorTargetfound;
        try
        {
            // With CustomGlowColor still off, the new colour is only held and the light keeps the
            // game's flame colour.
            cfg.GlowColor.Value = new Color(0f, 1f, 0f, 0.2f);
            Assert.Equal(Flame, Part<Light>(early, "Point light").color);
            cfg.CustomGlowColor.Value = true;
            late = GamePortal(new Vector3(10f, 0f, 0f), "glow");
            foreach (TeleportWorld portal in new[] { early, late })
            {
                // The glow's RGB is used with the game's own 0.8 alpha, not the configured 0.2.
                // The runes take the glow hue at the brightness of their original brightest
                // channel and at full alpha.
                Assert.Equal(new Color(0f, 1f, 0f, 0.8f), Part<Light>(portal, "Point light").color);
                Assert.Equal(new Color(0f, runes.maxColorComponent, 0f, 1f), portal.m_colorTargetfound);
                Assert.Equal(new Color(0f, 1f, 0f, 0.8f), Part<ParticleSystem>(portal, "sparks").main.startColor.color);
                // The flame material is tinted white at alpha 0.8 through a property block, and
                // the dark swirl keeps its flame start colour.
                Assert.Equal(new Color(1f, 1f, 1f, 0.8f), Tint(portal, "flames"));
                Assert.Equal(Flame, Part<ParticleSystem>(portal, "Black_suck").main.startColor.color);
            }
            // The frozen view's edge uses the glow colour in linear space at full alpha, whatever
            // alpha was configured.
            Assert.Equal(Color.green.linear, PortalGlow.EdgeColor);

            // Changing the colour while custom glow is on repaints existing portals at once, with
            // no new portal needed.
            cfg.GlowColor.Value = Color.blue;
            Assert.Equal(new Color(0f, 0f, 1f, 0.8f), Part<Light>(early, "Point light").color);
            Assert.Equal(new Color(0f, 0f, 1f, 0.8f), Part<ParticleSystem>(late, "suck particles").main.startColor.color);

            // Turning custom glow off gives back every recorded colour and the material tint, and
            // the edge returns to a fixed orange.
            cfg.CustomGlowColor.Value = false;
            foreach (TeleportWorld portal in new[] { early, late })
            {
                Assert.Equal(Flame, Part<Light>(portal, "Point light").color);
                Assert.Equal(runes, portal.m_colorTargetfound);
                Assert.Equal(Flame, Part<ParticleSystem>(portal, "flames").main.startColor.color);
                Assert.Equal(Flame, Tint(portal, "flames"));
            }
            Assert.Equal(new Color(1f, 0.42f, 0.12f, 1f), PortalGlow.EdgeColor);
        }
        finally
        {
            // Reset here because the config object is shared by every test in the run.
            cfg.CustomGlowColor.Value = false;
            cfg.GlowColor.Value = (Color)cfg.GlowColor.DefaultValue;
            Object.Destroy(early.gameObject);
            if (late) Object.Destroy(late.gameObject);
            Object.Destroy(net.gameObject);
        }
    }

    [Fact]
    public void HidingTheGameFlamesAndFogKeepsRunesLightAndSparks()
    {
        PortalPreviewStart.Plugin();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        ZNet net = Start.Spawn<ZNet>();
        TeleportWorld portal = GamePortal(Vector3.zero, "fog");
        // These are the four systems the hide option covers; the sparks and the point light are
        // expected to stay visible throughout.
        string[] hidden = ["flames", "suck particles", "Black_suck", "GroundFog"];
        bool Shown(string name) => Part<ParticleSystemRenderer>(portal, name).enabled;
        try
        {
            // Hiding the game effect is on by default.
            Assert.True(cfg.HideGamePortalEffect.Value);
            Assert.All(hidden, name => Assert.False(Shown(name)));
            Assert.True(Shown("sparks"));
            Assert.True(Part<Light>(portal, "Point light").enabled);

            cfg.HideGamePortalEffect.Value = false;
            Assert.All(hidden, name => Assert.True(Shown(name)));
            // A renderer already switched off before hiding must stay off after showing again, so
            // showing restores each renderer's earlier state rather than enabling them all.
            Part<ParticleSystemRenderer>(portal, "GroundFog").enabled = false;
            cfg.HideGamePortalEffect.Value = true;
            Assert.All(hidden, name => Assert.False(Shown(name)));
            cfg.HideGamePortalEffect.Value = false;
            Assert.False(Shown("GroundFog"));
            Assert.True(Shown("flames"));
        }
        finally
        {
            cfg.HideGamePortalEffect.Value = true;
            Object.Destroy(portal.gameObject);
            Object.Destroy(net.gameObject);
        }
    }

    [Fact]
    public void AnOpenPortalLetsOutTheFarSidesAirButNotItsRain()
    {
        using Shown scene = new();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        // Atmosphere emitters are found as the children of an object named "Portal atmosphere".
        ParticleSystem[] Air() => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.transform.parent?.name == "Portal atmosphere").ToArray();
        float Rate(string name) => Air().Single(p => p.name == name).emission.rateOverTimeMultiplier;
        try
        {
            // Of the snow setup's Snow, Mist, Rain and GroundMist systems, only Snow and Mist come
            // through, and the rain stays on the far side.
            Assert.Equal(["Mist", "Snow"], Air().Select(p => p.name).Order());
            Assert.Equal(PortalWorld.EntryAt, Air()[0].transform.parent.position);
            // Rates are the base rate times the default density of 0.3: 20 × 0.3 = 6 for snow and
            // 0.6 × 0.3 = 0.18 for mist.
            Assert.Equal(20f * 0.3f, Rate("Snow"), 3);
            Assert.Equal(0.6f * 0.3f, Rate("Mist"), 3);

            cfg.PortalAtmosphereDensity.Value = 1f;
            // Config changes show up after the next frame, not at the moment of setting.
            scene.World.Frames(1);
            Assert.Equal(20f, Rate("Snow"), 3);
            Assert.Equal(0.6f, Rate("Mist"), 3);

            cfg.PortalAtmosphere.Value = false;
            scene.World.Frames(1);
            // Turning the atmosphere off removes its emitters entirely.
            Assert.Empty(Air());
        }
        finally
        {
            cfg.PortalAtmosphere.Value = true;
            cfg.PortalAtmosphereDensity.Value = 0.3f;
        }
    }

    [Fact]
    public void TheViewSpiralsOpenOverSpiralDurationAsTheGameSwirlFades()
    {
        using Shown scene = new(made => AddEffect(made.World.Entry));
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        Transform player = scene.World.Player.transform;
        // The entry was given the game's effect when the scene was built, so the Black_suck swirl
        // can be read. The plug-in's fade sits in the renderer's property block, and −1 means that
        // no block is set.
        float Swirl() { MaterialPropertyBlock block = new(); Part<Renderer>(scene.World.Entry, "Black_suck").GetPropertyBlock(block); return block.isEmpty ? -1f : block.GetColor("_Color").a; }
        Vector3 near = player.position;
        void Walk(Vector3 to, int frames) { player.position = to; scene.World.Frames(frames); }
        // The spiral mesh is held in a private field and is read by reflection.
        Vector3[] Spiral() => ((PortalSpiral)typeof(PortalView).GetField("_spiral", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.View)).Mesh.vertices;
        try
        {
            // After the round trip the view is fully open with no edge smoke, because no portal
            // shaders are loaded, and the swirl is faded to 0.
            Assert.Equal(1f, scene.View.Progress);
            Assert.Null(scene.View.Smoke);
            Assert.Equal(0f, Swirl());
            // Standing 40 m away for 30 frames closes the view and clears the swirl override.
            Walk(near + new Vector3(0f, 0f, -40f), 30);
            Assert.Null(scene.View);
            Assert.Equal(-1f, Swirl());
            // Back at the entry, 12 frames reach half of the default 1.2 s reveal. The swirl alpha
            // is 0.5 × 0.8 = 0.4 and falls as the view opens.
            Walk(near, 12);
            Assert.Equal(0.5f, scene.View.Progress, 3);
            Assert.Equal(0.5f * Flame.a, Swirl(), 3);
            Vector3[] half = Spiral();
            Walk(near, 12);
            Vector3[] whole = Spiral();
            // At half progress the spiral's vertex 1 is already at full distance, while its last
            // vertex is still under a tenth of its final distance.
            Assert.Equal(whole[1].magnitude, half[1].magnitude, 3);
            Assert.True(half[^1].magnitude < whole[^1].magnitude / 10f);

            // A reveal time of 0 opens the view fully within one frame of returning.
            cfg.FrozenPortalRevealSeconds.Value = 0f;
            Walk(near + new Vector3(0f, 0f, -40f), 1);
            Assert.Null(scene.View);
            Walk(near, 1);
            Assert.Equal(1f, scene.View.Progress);
        }
        finally
        {
            cfg.FrozenPortalRevealSeconds.Value = 1.2f;
        }
    }

    /// <summary>The portal shader bundle in this repository is a blank placeholder, so the plug-in draws its views with
    /// portal cameras, without edge style, edge smoke or moving weather; here its three shaders stand in as a bundle
    /// that carries them would give them.</summary>
    [Fact]
    public void WithThePortalShadersTheEdgeIsPaintedAndSmokesAndTheWeatherMoves()
    {
        PortalPreviewStart.Plugin();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        // The names go to PortalShaders' private static properties in the order Reconstruct,
        // DepthToDistance, Smoke.
        Shaders("PortalPreview/PortalReconstruct", "Hidden/PortalPreview/PortalDepthToDistance", "PortalPreview/PortalSmoke");
        try
        {
            using Shown scene = new();
            // These are the material properties the view hands to the reconstruct shader, read
            // from a private field.
            MaterialPropertyBlock Drawn() => (MaterialPropertyBlock)typeof(PortalView).GetField("_reconstructProperties", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scene.View);
            // _PortalEdge carries the style in x, the width in y and the strength in z, with w
            // masked out; the defaults give 3, 1, 1.
            Assert.Equal(new Vector4(3f, 1f, 1f, 0f), Drawn().GetVector("_PortalEdge") with { w = 0f });
            cfg.FrozenPortalEdgeStyle.Value = PortalEdgeStyle.Glow;
            cfg.FrozenPortalEdgeWidth.Value = 5f;
            cfg.FrozenPortalEdgeStrength.Value = 0.5f;
            scene.World.Frames(1);
            // Glow gives style 2, the configured width of 5 arrives as 3, and the strength of 0.5
            // passes through unchanged.
            Assert.Equal(new Vector4(2f, 3f, 0.5f, 0f), Drawn().GetVector("_PortalEdge") with { w = 0f });

            PortalShape shape = PortalShape.For(scene.World.Entry.transform);
            // Smoke puffs must lie in the ring between the outline's nearest point and 2 % past
            // its farthest, measured in the portal plane from the shape's centre height.
            float inner = shape.Outline.Min(p => p.magnitude), outer = shape.Outline.Max(p => p.magnitude) * 1.02f;
            ParticleSystem.Particle[] puffs = new ParticleSystem.Particle[600];
            ParticleSystem smoke = Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == "Frozen portal edge smoke");
            int count = smoke.GetParticles(puffs);
            Assert.InRange(count, 10, 600);
            Assert.All(puffs.Take(count), p => Assert.InRange(new Vector2(p.position.x, p.position.y - shape.CenterHeight).magnitude, inner, outer));
            cfg.FrozenPortalEdgeSmoke.Value = false;
            scene.World.Frames(1);
            Assert.Null(scene.View.Smoke);
            // Unity's bool conversion is false for a destroyed object, so turning smoke off
            // destroys the emitter rather than only hiding it.
            Assert.False(smoke);

            PortalSnapshot snapshot = scene.Snapshot(scene.World.Exit);
            // With moving weather the snapshot is captured without precipitation, and the shader
            // gets the PortalPrecipitation value in x to draw instead.
            Assert.True(snapshot.SuppressPrecipitation);
            Assert.Equal((float)PortalPrecipitation.Snow, Drawn().GetVector("_PortalWeather").x);
            scene.Rain();
            // The 50 frames give the forced rain time to reach the shader.
            scene.World.Frames(50);
            Assert.Equal((float)PortalPrecipitation.Rain, Drawn().GetVector("_PortalWeather").x);
            cfg.MovingWeather.Value = false;
            scene.World.Frames(1);
            // With moving weather off, precipitation is captured again and _PortalWeather is no
            // longer passed to the shader.
            Assert.False(snapshot.SuppressPrecipitation);
            Assert.False(Drawn().HasProperty("_PortalWeather"));
        }
        finally
        {
            // Nulls clear all three shaders again for the tests that follow.
            Shaders(null, null, null);
            cfg.FrozenPortalEdgeStyle.Value = PortalEdgeStyle.Ripple;
            cfg.FrozenPortalEdgeWidth.Value = 1f;
            cfg.FrozenPortalEdgeStrength.Value = 1f;
            cfg.FrozenPortalEdgeSmoke.Value = true;
            cfg.MovingWeather.Value = true;
        }
    }

    [Fact]
    public void BuildGuidesAreLeftOutOfTheCapture()
    {
        Renderer[] guides = null, kept = null;
        using Shown scene = new(made =>
        {
            // Both prefabs sit 500 m below the scene, so only the copies spawned from them are
            // near the exit.
            GameObject segment = PortalWorld.Thing("guide segment", Vector3.down * 500f, Color.white), line = PortalWorld.Thing("guide line", Vector3.down * 500f, Color.white);
            // A circle projector with 4 segments at radius 2 is placed near the exit, as a
            // building guide would be.
            CircleProjector circle = Start.Spawn<CircleProjector>(c => { c.m_prefab = segment; c.m_radius = 2f; c.m_nrOfSegments = 4; });
            circle.transform.position = PortalWorld.ExitAt + new Vector3(8f, 0f, -4f);
            // One extension gets a short-lived connection (false) and one a continuous connection
            // (true); only the short-lived line is expected to count as a guide.
            StationExtension[] extensions = [.. new[] { false, true }.Select(lasting => Start.Spawn<StationExtension>(e => { e.m_connectionPrefab = line; e.m_continousConnection = lasting; }))];
            foreach (StationExtension extension in extensions)
            {
                extension.transform.position = PortalWorld.ExitAt + new Vector3(5f, 0f, extension.m_continousConnection ? 4f : -2f);
                extension.StartConnectionEffect(PortalWorld.ExitAt + new Vector3(12f, 0f, 0f));
            }
            made.AddRange([segment, line, circle.gameObject, .. extensions.Select(e => e.gameObject)]);
            made.World.Frames(1);
            // These are collected after one frame, once the projector has spawned its segments and
            // both extensions their lines.
            guides = [.. circle.GetComponentsInChildren<Renderer>(), Line(extensions[0])];
            kept = [Line(extensions[1]), made.World.NearExit[0].GetComponent<Renderer>()];
            // The connection lines are separate objects, so they are added here for Dispose to
            // destroy.
            made.AddRange([.. extensions.Select(e => Line(e).gameObject)]);
        });
        PortalSnapshot snapshot = scene.Snapshot(scene.World.Exit);
        Assert.All(guides, guide => Assert.False(snapshot.Captured(guide)));
        Assert.All(kept, renderer => Assert.True(snapshot.Captured(renderer)));
    }

    [Fact]
    public void AViewIsLitForTheDestinationsTimeOfDayOrKeptAsCaptured()
    {
        using Shown scene = new();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        // The snapshot taken at build time has Snow lighting with a sun intensity of 0.
        PortalSnapshot snapshot = scene.Snapshot(scene.World.Exit);
        Lighting midnight = snapshot.AppliedLighting.Value;
        int version = snapshot.LightingVersion, renders = scene.View.SceneRenderCount;
        try
        {
            Assert.Equal(("Snow", 0f), (midnight.Environment, midnight.SunIntensity));
            // After half a day and forced rain, 30 frames relight the snapshot for rain at sun
            // intensity 1.2. Its LightingVersion rises by exactly 1, and the view renders its
            // scene again.
            scene.World.Net.m_netTime += scene.Env.m_dayLengthSec / 2;
            scene.Rain();
            scene.World.Frames(30);
            Assert.Equal("Rain", snapshot.AppliedLighting.Value.Environment);
            Assert.Equal(1.2f, snapshot.AppliedLighting.Value.SunIntensity, 3);
            Assert.Equal(version + 1, snapshot.LightingVersion);
            Assert.True(scene.View.SceneRenderCount > renders);
            // The console sets the computed destination weather against the live environment here,
            // which EnvMan still holds as Snow.
            Assert.StartsWith("Lighting computed/live here: weather computed Rain, live Snow; sun angle ",
                Assert.Single(PortalPreviewStart.Console("frozenportal lighting")));

            // With FollowTimeOfDay off, the snapshot drops its applied lighting, and a further
            // quarter day does not bump the version.
            cfg.FollowTimeOfDay.Value = false;
            scene.World.Frames(30);
            Assert.Null(snapshot.AppliedLighting);
            version = snapshot.LightingVersion;
            scene.World.Net.m_netTime += scene.Env.m_dayLengthSec / 4;
            scene.World.Frames(30);
            Assert.Null(snapshot.AppliedLighting);
            Assert.Equal(version, snapshot.LightingVersion);
        }
        finally
        {
            cfg.FollowTimeOfDay.Value = true;
        }
    }

    [Fact]
    public void BackdropcheckWritesTheNextNearbyCapturesPanoramaAndViewComparison()
    {
        using Shown scene = new(made => made.AddRange([PortalWorld.Thing("by the entry", PortalWorld.EntryAt + new Vector3(3f, 0f, 4f), Color.gray)]));
        // The command's reply is this sentence followed by the output folder, so cutting off the
        // sentence's length leaves the path.
        const string Armed = "The next capture of a nearby portal writes a panorama and view comparison to ";
        string folder = PortalPreviewStart.Console("frozenportal backdropcheck")[0][Armed.Length..];
        try
        {
            Assert.StartsWith(Path.Combine(Start.Root, "cache", "PortalPreview", "diagnostics", "backdrop-"), folder);
            // The capture happens on later frames, so the loop polls for view.txt for at most 300
            // frames.
            for (int i = 0; i < 300 && !File.Exists(Path.Combine(folder, "view.txt")); i++) scene.World.Frames(1);
            string[] written = [.. Directory.GetFiles(folder).Select(Path.GetFileName)];
            // The panorama face and the live and frozen view images are expected beside the text
            // report.
            Assert.Contains("face0-captured.png", written);
            Assert.Contains("view-live.png", written);
            Assert.Contains("view-frozen.png", written);
            Assert.StartsWith("View from ", File.ReadAllText(Path.Combine(folder, "view.txt")));

            // 30 m back from the entry is beyond the 24 m the command searches, so it replies with
            // a refusal instead of arming.
            scene.World.Player.transform.position += new Vector3(0f, 0f, -30f);
            Assert.Equal(["No connected portal within 24 m to capture."], PortalPreviewStart.Console("frozenportal backdropcheck"));
        }
        finally
        {
            // Deleted recursively so that runs do not leave diagnostics in the cache.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void UnloadingGivesBackTheGameColoursOfInactivePortalsTooAndAPortalWithoutRecordIsLeftAlone()
    {
        PortalPreviewStart.Plugin();
        PreviewConfig cfg = PortalPreviewPlugin.Cfg;
        // This portal is made before ZNet exists and gets no PortalGlow, so it keeps the flame
        // colour even with custom glow on.
        TeleportWorld unrecorded = GamePortal(Vector3.zero, "none");
        ZNet net = Start.Spawn<ZNet>();
        TeleportWorld portal = GamePortal(Vector3.zero, "unload");
        try
        {
            cfg.CustomGlowColor.Value = true;
            Assert.Null(unrecorded.GetComponent<PortalGlow>());
            Assert.Equal(Flame, Part<Light>(unrecorded, "Point light").color);
            // The recorded portal is deactivated before RestoreAll, which must still restore its
            // light and sparks and remove its PortalGlow.
            portal.gameObject.SetActive(false);
            PortalGlow.RestoreAll();
            Assert.Equal(Flame, Part<Light>(portal, "Point light").color);
            Assert.Equal(Flame, Part<ParticleSystem>(portal, "sparks").main.startColor.color);
            Assert.Null(portal.GetComponent<PortalGlow>());
        }
        finally
        {
            cfg.CustomGlowColor.Value = false;
            foreach (Component c in new Component[] { unrecorded, portal, net }) Object.Destroy(c.gameObject);
        }
    }

    [Fact]
    public void AtmosphereTakesOnlyWhatCanComeThroughAndFlowsTowardsTheViewer()
    {
        PortalPreviewStart.Plugin();
        // The portal here is only a transform, and the camera tagged MainCamera is the viewer
        // whose side sets the flow.
        Transform portal = new GameObject("portal").transform;
        Camera viewer = Start.Spawn<Camera>(c => c.tag = "MainCamera");
        GameObject[] ash = [Weather("Embers", 0.1f), Weather("Smoke", 8f), Weather("Heat distortion", 8f), Weather("Ash splash", 0.1f),
            Weather("Distant ash", 0.1f), Weather("Ember spawner", 0.1f), Weather("Whirl", 0.1f), Weather("Rocks", 0.1f), Weather("Sparks", 0.1f)];
        // Rocks drawn as meshes and Sparks without a material are both expected to be left out.
        ash[7].GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.Mesh;
        ash[8].GetComponent<ParticleSystemRenderer>().sharedMaterial = null;
        GameObject[] mist = [Weather("Mist", 8f), Weather("Fog", 6f)];
        EnvSetup storm = new() { m_name = "AshlandsStorm", m_psystems = ash }, fog = new() { m_name = "Mistlands", m_psystems = mist };
        PortalAtmosphere air = new();
        ParticleSystem Emitter(string name) => Object.FindObjectsOfType<ParticleSystem>().Single(p => p.transform.parent?.name == "Portal atmosphere" && p.name == name);
        try
        {
            viewer.transform.position = new Vector3(0f, 1f, -5f);
            // Of the nine storm systems, only Heat distortion and Embers come through, giving 2
            // emitters, and heat distortion runs at 2 per second at density 1.
            air.Update(portal, PortalShape.Wood, storm, false, 1f);
            Assert.Equal(2, air.EmitterCount);
            Assert.Equal(2f, Emitter("Heat distortion").emission.rateOverTimeMultiplier);
            ParticleSystem embers = Emitter("Embers");
            // With the viewer at z = −5, the embers start 0.05 behind the back plane and move at
            // −0.4 along z, towards the viewer.
            Assert.Equal(PortalShape.Wood.BackPlane - 0.05f, embers.shape.position.z, 4);
            Assert.Equal(-0.4f, embers.velocityOverLifetime.z.constant, 4);
            // With the viewer at +5, the emitter moves to 0.05 past the front plane and the
            // velocity flips to +0.4; density 0 gives a rate of 0.
            viewer.transform.position = new Vector3(0f, 1f, 5f);
            air.Update(portal, PortalShape.Wood, storm, false, 0f);
            Assert.Equal(PortalShape.Wood.FrontPlane + 0.05f, embers.shape.position.z, 4);
            Assert.Equal(0.4f, embers.velocityOverLifetime.z.constant, 4);
            Assert.Equal(0f, embers.emission.rateOverTimeMultiplier);

            air.Update(portal, PortalShape.Wood, fog, false, 1f);
            // Both mist systems come through at 0.3 per second at density 1.
            Assert.Equal(0.3f, Emitter("Mist").emission.rateOverTimeMultiplier, 4);
            Assert.Equal(0.3f, Emitter("Fog").emission.rateOverTimeMultiplier, 4);
            // Passing true as the fourth argument clears every emitter.
            air.Update(portal, PortalShape.Wood, fog, true, 1f);
            Assert.Equal(0, air.EmitterCount);
        }
        finally
        {
            air.Dispose();
            foreach (GameObject go in ash.Concat(mist).Append(portal.gameObject).Append(viewer.gameObject)) Object.Destroy(go);
        }
    }

    [Fact]
    public void LightingSaysWhyItCannotCompareAndOnlyANewWeatherOrTenDegreesOfSunRelight()
    {
        PortalPreviewStart.Plugin();
        Player player = Start.Spawn<Player>();
        player.OnSpawned();
        ZNet net = Start.Spawn<ZNet>();
        EnvMan env = null;
        try
        {
            // With only a player and ZNet, the command reports that EnvMan is absent.
            Assert.Equal(["Lighting computed/live here: no EnvMan"], PortalPreviewStart.Console("frozenportal lighting"));
            env = Start.Spawn<EnvMan>(e => e.m_dirLight = e.gameObject.AddComponent<Light>());
            WorldGenerator.instance = new WorldGenerator();
            // The player is placed 10 above Character.InteriorHeight, and the command then reports
            // that no lighting is computed.
            player.transform.position = Vector3.up * (Character.InteriorHeight + 10f);
            Assert.Equal(["Lighting computed/live here: no lighting computed here (interior or no weather)"], PortalPreviewStart.Console("frozenportal lighting"));

            EnvSetup clear = new() { m_name = "Clear" };
            // The third argument is a day fraction, so 9/360 and 11/360 move the sun by 9 and 11
            // degrees. Only the 11-degree move or a different environment counts as differing.
            Lighting noon = DestinationLighting.At(env, clear, 0.5f);
            Assert.False(noon.Differs(DestinationLighting.At(env, clear, 0.5f + 9f / 360f)));
            Assert.True(noon.Differs(DestinationLighting.At(env, clear, 0.5f + 11f / 360f)));
            Assert.True(noon.Differs(DestinationLighting.At(env, new EnvSetup { m_name = "Rain" }, 0.5f)));
        }
        finally
        {
            WorldGenerator.instance = null;
            // env is still null if an assert fails before it is spawned, hence the check.
            foreach (Component c in new Component[] { env, net, player }) if (c) Object.Destroy(c.gameObject);
        }
        // With the world objects destroyed, the command asks the player to enter a world first.
        Assert.Equal(["Enter a world first."], PortalPreviewStart.Console("frozenportal lighting"));
    }

    /// <summary>
    /// The game's flame colour is given to every light, start colour and material that AddEffect
    /// makes, and its 0.8 alpha is what the glow colours keep.
    /// </summary>
    static readonly Color Flame = new(1f, 0.5f, 0.1f, 0.8f);

    /// <summary>The game's wooden portal as its prefab has it: the effect shown while linked holds the light,
    /// the flames, sparks and the dark swirl and fog drawn into the opening.</summary>
    static TeleportWorld GamePortal(Vector3 at, string tag)
    {
        GameObject go = new("portal_wood");
        // The object stays inactive until the effect is attached, so the components' Awake runs
        // only after m_target_found is set.
        go.SetActive(false);
        go.transform.position = at;
        go.AddComponent<ZNetView>();
        TeleportWorld portal = go.AddComponent<TeleportWorld>();
        AddEffect(portal);
        go.SetActive(true);
        portal.SetText(tag);
        return portal;
    }

    static void AddEffect(TeleportWorld portal)
    {
        GameObject effect = new("_target_found");
        effect.transform.SetParent(portal.transform, false);
        Light light = new GameObject("Point light").AddComponent<Light>();
        light.transform.SetParent(effect.transform, false);
        light.color = Flame;
        // Each system gets its own material named after it, so a tint on one can be told apart
        // from the others.
        foreach (string name in new[] { "flames", "sparks", "suck particles", "Black_suck", "GroundFog" })
        {
            ParticleSystem system = new GameObject(name).AddComponent<ParticleSystem>();
            system.transform.SetParent(effect.transform, false);
            ParticleSystem.MainModule main = system.main;
            main.startColor = Flame;
            Material material = new(Shader.Find("Particles/Standard Unlit")) { name = name, color = Flame };
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
        portal.m_target_found = effect;
    }

    /// <summary>
    /// Inactive children are included, because the effect object may be switched off.
    /// </summary>
    static T Part<T>(TeleportWorld portal, string name) where T : Component
        => portal.m_target_found.GetComponentsInChildren<T>(true).First(c => c.name == name);

    static Color Tint(TeleportWorld portal, string name)
    {
        MaterialPropertyBlock block = new();
        Part<ParticleSystemRenderer>(portal, name).GetPropertyBlock(block, 0);
        // An empty block means nothing was tinted, so the material's own colour is the visible
        // one.
        return block.isEmpty ? Part<ParticleSystemRenderer>(portal, name).sharedMaterial.color : block.GetColor("_Color");
    }

    /// <summary>A weather's particle system as the game's environment prefab holds it, under a parent of that name if given.</summary>
    static GameObject Weather(string name, float size, string child = null)
    {
        GameObject go = new(name), holder = go;
        // Each weather object is placed 1000 m down, far below the scene.
        go.transform.position = Vector3.down * 1000f;
        // With a child name, the particle system sits on that child, as GroundMist's "Particles"
        // does.
        if (child != null) (holder = new GameObject(child)).transform.SetParent(go.transform, false);
        ParticleSystem system = holder.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.startSize = size;
        system.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Weather")) { name = name };
        return go;
    }

    static void Shaders(params string[] names)
    {
        string[] properties = ["Reconstruct", "DepthToDistance", "Smoke"];
        // The property order matches the order of the names, and a null name clears that shader.
        for (int i = 0; i < 3; i++)
            typeof(PortalShaders).GetProperty(properties[i], BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, names[i] == null ? null : Shader.Find(names[i]));
    }

    /// <summary>
    /// m_connection is private and is reached by reflection.
    /// </summary>
    static Renderer Line(StationExtension extension)
        => ((GameObject)typeof(StationExtension).GetField("m_connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(extension)).GetComponent<Renderer>();

    /// <summary>A snowy world, the player back at the entry after a trip to the exit and back, the entry's view open
    /// on the exit's scene.</summary>
    sealed class Shown : IDisposable
    {
        public readonly PortalWorld World;
        public readonly EnvMan Env;
        /// <summary>
        /// Objects destroyed together with the world by Dispose.
        /// </summary>
        readonly List<GameObject> _made = new();

        public Shown(Action<Shown> beforeTrip = null)
        {
            World = PortalWorld.Build("effects");
            Light sun = new GameObject("Directional Light").AddComponent<Light>();
            // GroundMist sits on a "Particles" child, and Rain is also listed here, which the
            // atmosphere test expects to stay behind.
            EnvSetup snow = new() { m_name = "Snow", m_psystems = [Weather("Snow", 0.1f), Weather("Mist", 8f), Weather("Rain", 0.1f), Weather("GroundMist", 8f, "Particles")] };
            EnvSetup rain = new() { m_name = "Rain", m_isWet = true, m_psystems = [Weather("Rain", 0.1f)] };
            // Meadows maps only to snow, so the weather stays Snow until Rain forces otherwise.
            Env = Start.Spawn<EnvMan>(e => { e.m_dirLight = sun; e.m_environments = [snow, rain]; e.m_biomes = [new BiomeEnvSetup { m_biome = "Meadows", m_environments = [new EnvEntry { m_env = snow }] }]; });
            Env.SetEnvironment(snow);
            WorldGenerator.instance = new WorldGenerator();
            AddRange([sun.gameObject, .. snow.m_psystems, .. rain.m_psystems]);
            // The hook runs before the first frames and the trip, so anything it adds is in place
            // when the exit is captured.
            beforeTrip?.Invoke(this);
            World.Frames(20);
            World.VisitExit();
            World.ReturnToEntry();
        }

        /// <summary>The weather at both portals is Rain from now on (an area that forces it).</summary>
        public void Rain() => WorldGenerator.instance.m_sector.AltBiomes.Add(new WorldGenerator.AltBiome { m_forceEnvironment = "Rain" });

        /// <summary>Objects destroyed with the world.</summary>
        public void AddRange(GameObject[] made) => _made.AddRange(made);

        /// <summary>
        /// The non-generic IDictionary indexer returns null for a missing key, which is how a
        /// closed view reads as null.
        /// </summary>
        public PortalView View => (PortalView)((IDictionary)Static("Views"))[Id(World.Entry)];

        public PortalSnapshot Snapshot(TeleportWorld portal)
        {
            // The endpoint's type is private, so its Snapshot field is read by reflection on the
            // runtime type.
            object endpoint = ((IDictionary)Static("Endpoints"))[Id(portal)];
            return (PortalSnapshot)endpoint.GetType().GetField("Snapshot").GetValue(endpoint);
        }

        public void Dispose()
        {
            // The plug-in's clear command runs before the world's objects are destroyed.
            PortalPreviewStart.Console("frozenportal clear");
            World.Dispose();
            Object.Destroy(Env.gameObject);
            foreach (GameObject go in _made) Object.Destroy(go);
            // Reset so the next test starts without a world generator.
            WorldGenerator.instance = null;
        }
    }

    /// <summary>
    /// Views and endpoints are keyed by this ZDOID of the portal's network object.
    /// </summary>
    static ZDOID Id(TeleportWorld portal) => portal.GetComponent<ZNetView>().GetZDO().m_uid;

    static object Static(string name) => typeof(FrozenPortals).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
}
