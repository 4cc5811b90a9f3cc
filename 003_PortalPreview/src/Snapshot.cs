using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview;

internal sealed class SnapshotLimitException : InvalidOperationException
{
    internal SnapshotLimitException(string message) : base(message) { }
}

// The weather a remote point has: what lights it, and what the biome's own sky and fog become there.
internal struct Lighting
{
    public string Environment;
    public Texture AuroraGradient;
    public Quaternion SunRotation;
    public Vector3 SkyboxSunDir;
    public Color SunColor;
    public Color FogColor;
    public Color SunFogColor;
    public Color Ambient;
    public float SunIntensity;
    public float FogDensity;
    public float Wet;
    public float Aurora;

    // Whether the freeze's copy is wrong, so new weather ends it. The sun needs to move
    // 10 degrees before that counts.
    internal bool Differs(in Lighting other)
    {
        if (Environment != other.Environment) return true;
        if (Quaternion.Angle(SunRotation, other.SunRotation) >= 10f) return true;
        if (Far(SunColor * SunIntensity, other.SunColor * other.SunIntensity)
            || Far(Ambient, other.Ambient) || Far(FogColor, other.FogColor)
            || Far(SunFogColor, other.SunFogColor)) return true;
        // Fog density counts as changed above a 15% relative difference; the 0.0001 floor avoids
        // dividing nearly-zero densities into noise.
        if (Mathf.Abs(FogDensity - other.FogDensity)
            > 0.15f * Mathf.Max(FogDensity, other.FogDensity, 0.0001f)) return true;
        // Wetness is either 0 or 1, so exact comparison is intended.
        return Mathf.Abs(Aurora - other.Aurora) > 0.05f || Wet != other.Wet;
    }

    /// <summary>
    /// Colours are compared per channel with 0.03 tolerance; alpha is ignored.
    /// </summary>
    private static bool Far(Color a, Color b)
        => Mathf.Abs(a.r - b.r) > 0.03f || Mathf.Abs(a.g - b.g) > 0.03f
           || Mathf.Abs(a.b - b.b) > 0.03f;
}

// The lighting at the point a portal looks at rather than where the player stands: a forced
// environment of the sector or of a persistent event there wins, otherwise the sector's weather pick.
//
// The result covers sky and fog color, sun and ambient color, aurora, fog density, sun direction
// (main light and the skybox's own sun) and weather wetness.
internal static class DestinationLighting
{
    private const float EyeHeight = 1.6f;

    internal static bool TryCompute(Vector3 position, out Lighting lighting)
    {
        lighting = default;
        if (!TryEnvironment(position, out var setup)) return false;
        var env = EnvMan.instance;
        float dayFraction = env.GetDayFraction();
        lighting = At(env, setup, dayFraction);
        // Other mods that own the fog get their say, at eye height above the point.
        lighting.FogDensity = OtherAir.FogDensity(setup, lighting.FogDensity, dayFraction,
            position.y + EyeHeight);
        return true;
    }

    // Whether this destination has weather at all: false for interiors and
    // when the world isn't up, where there is no environment to be observed.
    internal static bool TryEnvironment(Vector3 position, out EnvSetup setup)
    {
        setup = null;
        var env = EnvMan.instance;
        if (env == null || ZNet.instance == null || WorldGenerator.instance == null
            || Character.InInterior(position)) return false;
        setup = Weather(env, position);
        return setup != null;
    }

    // What differs between the computed and the live lighting at this position.
    internal static string CompareWithLive(Vector3 position)
    {
        var env = EnvMan.instance;
        if (env == null || env.m_dirLight == null) return "no EnvMan";
        if (!TryCompute(position, out var l))
            return "no lighting computed here (interior or no weather)";
        var live = env.m_dirLight;
        var liveSetup = env.GetCurrentEnvironment();
        // The live aurora is read from the shader global so it can be compared with the computed
        // value.
        float liveAurora = Shader.GetGlobalFloat("_AuroraStrength");
        return "weather computed " + l.Environment + ", live " + (liveSetup?.m_name ?? "none") + "; " +
               $"sun angle {Quaternion.Angle(l.SunRotation, live.transform.rotation):F1} deg, " +
               $"intensity {l.SunIntensity:F3}/{live.intensity:F3}, colour {l.SunColor}/{live.color}; " +
               $"ambient {l.Ambient}/{RenderSettings.ambientLight}; fog {l.FogColor}/{RenderSettings.fogColor}, " +
               $"density {l.FogDensity:F5}/{RenderSettings.fogDensity:F5}; " +
               $"aurora {l.Aurora:F2}/{liveAurora:F2}; " +
               $"probe difference {ProbeDifference(PortalSnapshot.FlatProbe(RenderSettings.ambientLight), RenderSettings.ambientProbe):F4}";
    }

    /// <summary>
    /// Largest absolute difference over all 27 coefficients, three colour channels by nine terms.
    /// </summary>
    internal static float ProbeDifference(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
    {
        float worst = 0f;
        for (int channel = 0; channel < 3; channel++)
        for (int term = 0; term < 9; term++)
            worst = Mathf.Max(worst, Mathf.Abs(a[channel, term] - b[channel, term]));
        return worst;
    }

    // What one environment says, at one point in the day: the weights of night, day, morning and
    // evening blend the setup's values, and the sun's direction follows the day fraction.
    internal static Lighting At(EnvMan env, EnvSetup setup, float fraction)
    {
        // Without an EnvMan the fallback widths 0.02 and 0.08 are used.
        float transitionLow = env != null ? env.m_sunHorizonTransitionL : 0.02f;
        float transitionHigh = env != null ? env.m_sunHorizonTransitionH : 0.08f;

        float night = Mathf.Pow(Mathf.Max(
            1f - Mathf.Clamp01(fraction / 0.25f),
            Mathf.Clamp01((fraction - 0.75f) / 0.25f)), 0.5f);
        float day = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(fraction - 0.5f) / 0.25f), 0.5f);
        // Morning peaks at fraction 0.26 and fades out over the two transition widths on either
        // side; evening mirrors this around 0.74.
        float morning = Mathf.Min(
            Mathf.Clamp01(1f - (fraction - 0.26f) / -transitionLow),
            Mathf.Clamp01(1f - (fraction - 0.26f) / transitionHigh));
        float evening = Mathf.Min(
            Mathf.Clamp01(1f - (fraction - 0.74f) / -transitionHigh),
            Mathf.Clamp01(1f - (fraction - 0.74f) / transitionLow));
        float total = day + night + morning + evening;
        // The four weights are normalised to sum to one; when all are zero they stay zero and
        // every blended value below becomes black or zero.
        if (total > 0f) { day /= total; night /= total; morning /= total; evening /= total; }

        var result = new Lighting { Environment = setup.m_name, AuroraGradient = setup.m_auroraGradientTexture };

        // One whole turn per day, tilted by the setup's sun angle.
        Quaternion sunRotation = Quaternion.Euler(-90f + setup.m_sunAngle, 0f, 0f)
            * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(-90f + 360f * fraction, 0f, 0f);
        // The skybox's sun is taken before the light is flipped for the night.
        result.SkyboxSunDir = -(sunRotation * Vector3.forward);
        result.SunIntensity = setup.m_lightIntensityDay * day + setup.m_lightIntensityNight * night;
        // At night the main light is turned half a turn so it shines from the opposite side, while
        // the skybox keeps the real sun direction taken above.
        if (night > 0f) sunRotation *= Quaternion.Euler(180f, 0f, 0f);
        result.SunRotation = sunRotation;
        Color sunColor = setup.m_sunColorNight * night;
        if (day > 0f)
            sunColor += setup.m_sunColorDay * day + setup.m_sunColorMorning * morning
                      + setup.m_sunColorEvening * evening;
        result.SunColor = sunColor;
        result.FogColor = setup.m_fogColorNight * night + setup.m_fogColorDay * day
                        + setup.m_fogColorMorning * morning + setup.m_fogColorEvening * evening;
        Color sunFogColor = setup.m_fogColorSunNight * night;
        if (day > 0f)
            sunFogColor += setup.m_fogColorSunDay * day + setup.m_fogColorSunMorning * morning
                         + setup.m_fogColorSunEvening * evening;
        // Sun fog leans fully towards the sun colour once day or night weight exceeds a third.
        result.SunFogColor = Color.Lerp(result.FogColor, sunFogColor,
            Mathf.Clamp01(Mathf.Max(night, day) * 3f));
        result.FogDensity = setup.m_fogDensityNight * night + setup.m_fogDensityDay * day
                          + setup.m_fogDensityMorning * morning + setup.m_fogDensityEvening * evening;
        result.Ambient = Color.Lerp(setup.m_ambColorNight, setup.m_ambColorDay, day);
        result.Ambient = WeatherOverhaulBridge.Ambient(result.Ambient, setup.m_ambColorDay, night);
        result.Wet = setup.m_isWet ? 1f : 0f;
        result.Aurora = setup.m_auroraIntensityDay * day + setup.m_auroraIntensityEvening * evening
                      + setup.m_auroraIntensityMorning * morning + setup.m_auroraIntensityNight * night;
        return result;
    }

    // Reused, so picking the weather allocates no new list.
    private static readonly List<EnvEntry> Available = new List<EnvEntry>();

    private static EnvSetup Weather(EnvMan env, Vector3 position)
    {
        var sector = WorldGenerator.instance.GetBiomeSector(position, false);
        string forced = null;
        // The first alternate biome with a forced environment wins over persistent events.
        foreach (var alt in sector.AltBiomes)
            if (!string.IsNullOrEmpty(alt.m_forceEnvironment)) { forced = alt.m_forceEnvironment; break; }
        if (forced == null) forced = PersistentEventEnvironment(position);
        if (forced != null)
        {
            foreach (var setup in env.m_environments)
                if (setup.m_name == forced) return setup;
            // A forced name that no setup matches yields no weather rather than falling back to
            // the normal pick.
            return null; // forces no weather when none matches, by design
        }

        // The same pick for the whole of one environment period.
        long seed = (long)ZNet.instance.GetTimeSeconds() / env.m_environmentDuration;
        var environments = env.GetAvailableEnvironments(sector);
        if (environments == null || environments.Count == 0) return null;

        // Picked from a copy of the list, in a seeded random stream that is put back afterwards.
        Available.Clear();
        Available.AddRange(environments);
        bool ashlands = WorldGenerator.IsAshlands(position.x, position.z);
        bool deepnorth = WorldGenerator.IsDeepnorth(position.x, position.z);
        // Seeding Unity's shared random stream would disturb the game's own rolls, so its state is
        // restored in the finally block even on exceptions.
        var saved = UnityEngine.Random.state;
        try
        {
            UnityEngine.Random.InitState((int)seed);
            var selected = SelectWeighted(Available);
            // Ashlands and deep-north override entries replace the weighted pick whenever the
            // point lies in that region; the later matching entry wins.
            foreach (var entry in Available)
            {
                if (entry.m_ashlandsOverride && ashlands) selected = entry.m_env;
                if (entry.m_deepnorthOverride && deepnorth) selected = entry.m_env;
            }
            return selected;
        }
        finally
        {
            UnityEngine.Random.state = saved;
        }
    }

    private static string PersistentEventEnvironment(Vector3 position)
    {
        var manager = PersistentEventSystem.instance;
        if (manager == null || manager.m_activePersistentEvents == null) return null;
        foreach (var active in manager.m_activePersistentEvents.list)
        {
            // Only the first active event whose radius covers the point decides, even if it names
            // no environment.
            if ((active.position - position).sqrMagnitude >= active.radius * active.radius) continue;
            var environment = active.Source.GetEnvironmentOverride(position);
            return string.IsNullOrEmpty(environment) ? null : environment;
        }
        return null;
    }

    // A roll over the total weight of the normal entries, in their order.
    private static EnvSetup SelectWeighted(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (var entry in environments)
            if (!entry.m_ashlandsOverride && !entry.m_deepnorthOverride) total += entry.m_weight;
        // Override entries carry no weight in the roll; if all entries are overrides the total is
        // zero and the fallback below returns null.
        float roll = UnityEngine.Random.Range(0f, total), sum = 0f;
        foreach (var entry in environments)
        {
            if (entry.m_ashlandsOverride || entry.m_deepnorthOverride) continue;
            sum += entry.m_weight;
            if (sum >= roll) return entry.m_env;
        }
        // Reached only if rounding leaves the roll above the sum; the last entry stands in unless
        // it is an override.
        var last = environments[environments.Count - 1];
        return last.m_ashlandsOverride || last.m_deepnorthOverride ? null : last.m_env;
    }
}

// FarLands, when loaded, may own the fog. Found by reflection; each part is dropped on its first failure.
internal static class FarLandsBridge
{
    private static bool _probed;
    private static Func<bool> _ownsFog;
    private static Func<EnvSetup, float, float, float, float> _fogDensity;

    internal static bool OwnsFog
    {
        get
        {
            Probe();
            if (_ownsFog == null) return false;
            try { return _ownsFog(); }
            catch (Exception ex)
            {
                // Cleared on failure so later calls skip FarLands instead of logging every frame.
                _ownsFog = null;
                PortalPreviewPlugin.Log?.LogWarning("FarLands' air could not be read ("
                    + ex.GetType().Name + ": " + ex.Message
                    + "); portals follow the game's fog switch.");
                return false;
            }
        }
    }

    internal static float FogDensity(EnvSetup setup, float density, float dayFraction, float height)
    {
        Probe();
        if (_fogDensity == null) return density;
        try
        {
            float farLands = _fogDensity(setup, density, dayFraction, height);
            // NaN, infinite or negative densities from FarLands are ignored in favour of the
            // incoming value.
            return float.IsNaN(farLands) || float.IsInfinity(farLands) || farLands < 0f
                ? density : farLands;
        }
        catch (Exception ex)
        {
            _fogDensity = null;
            PortalPreviewPlugin.Log?.LogWarning("FarLands' air could not be read ("
                + ex.GetType().Name + ": " + ex.Message
                + "); portals keep the game's fog density.");
            return density;
        }
    }

    private static void Probe()
    {
        if (_probed) return;
        // Set before searching so the assembly scan runs only once, even if FarLands is absent or
        // throws.
        _probed = true;
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var t = asm.GetType("FarLands.FarLandsAir");
            if (t == null) continue;
            var get = t.GetProperty("OwnsFog",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetGetMethod();
            if (get != null && get.ReturnType == typeof(bool))
                _ownsFog = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
            var density = t.GetMethod("Density",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float) }, null);
            if (density != null && density.ReturnType == typeof(float))
                _fogDensity = (Func<EnvSetup, float, float, float, float>)Delegate.CreateDelegate(
                    typeof(Func<EnvSetup, float, float, float, float>), density);
            if (_ownsFog != null) PortalPreviewPlugin.Diag("FarLands found: portal views take its air's fog while it runs.");
            // Stops at the first assembly that defines the type, whether or not its members
            // matched.
            return;
        }
    }
}

// Other mods that may take over the fog.
internal static class OtherAir
{
    internal static bool OwnsFog => WeatherOverhaulBridge.OwnsFog || FarLandsBridge.OwnsFog;

    // The game's value, then the weather mod's, then FarLands'.
    internal static float FogDensity(EnvSetup setup, float density, float dayFraction, float height)
        => FarLandsBridge.FogDensity(setup,
            WeatherOverhaulBridge.FogDensity(setup, density, dayFraction, height),
            dayFraction, height);
}
