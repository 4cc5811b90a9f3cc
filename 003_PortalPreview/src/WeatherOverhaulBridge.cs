/*
 * Wraps WeatherOverhaul's night ambient, fog density and fog-ownership flag behind plain calls.
 * Probe runs once, on the first use of any member, and binds the mod's static methods as typed
 * delegates. Because the search happens only once, an assembly loaded after that first call is
 * never seen. Ownership is read straight away and then again whenever the mod raises its Changed
 * event, and OwnsFog returns that cached value. Each hook that throws is dropped after one
 * warning, so later calls return the game's own values.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace PortalPreview;

/// <summary>
/// Takes three things from WeatherOverhaul through reflection, when it is installed: its night ambient,
/// its fog density, and whether it owns the fog. Without the mod, the game's values pass through unchanged.
/// </summary>
internal static class WeatherOverhaulBridge
{
    /// <summary>The fog bit in WeatherOverhaul's ownership flags.</summary>
    private const int FogOwned = 4;

    /// <summary>
    /// Set at the start of the first Probe, before anything is found.
    /// </summary>
    private static bool _probed;
    private static Func<Color, Color, float, Color> _ambient;
    private static Func<EnvSetup, float, float, float, float> _fogDensity;
    private static PropertyInfo _ownership;
    private static bool _ownsFog;

    /// <summary>
    /// The ambient colour as WeatherOverhaul's night lighting sets it. The colour is returned unchanged when
    /// the mod is missing or cannot be read.
    /// </summary>
    internal static Color Ambient(Color ambient, Color dayAmbient, float night)
    {
        Probe();
        if (_ambient == null)
        {
            return ambient;
        }

        try
        {
            return _ambient(ambient, dayAmbient, night);
        }
        catch (Exception ex)
        {
            // Clearing the delegate means the warning is logged once, and every later call takes
            // the early return.
            _ambient = null;
            PortalPreviewPlugin.Log?.LogWarning(
                $"WeatherOverhaul's night lighting could not be read ({ex.GetType().Name}: {ex.Message}); " +
                "portals keep the game's ambient.");
            return ambient;
        }
    }

    /// <summary>
    /// The fog density as WeatherOverhaul sets it. The game's density is returned when the mod is missing,
    /// cannot be read, or gives a value that cannot be used.
    /// </summary>
    internal static float FogDensity(EnvSetup setup, float density, float dayFraction, float height)
    {
        Probe();
        if (_fogDensity == null)
        {
            return density;
        }

        try
        {
            float value = _fogDensity(setup, density, dayFraction, height);
            // A density that is not finite, or is negative, falls back to the game's.
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? density : value;
        }
        catch (Exception ex)
        {
            _fogDensity = null;
            PortalPreviewPlugin.Log?.LogWarning(
                $"WeatherOverhaul's air could not be read ({ex.GetType().Name}: {ex.Message}); " +
                "portals keep the game's fog density.");
            return density;
        }
    }

    /// <summary>
    /// Whether WeatherOverhaul owns the fog at the moment.
    /// </summary>
    internal static bool OwnsFog
    {
        // Returns the cached flag, which only ReadOwnership updates. If the mod has no Changed
        // event, the value from the first read stays.
        get { Probe(); return _ownsFog; }
    }

    /// <summary>Reads WeatherOverhaul's ownership flags again.</summary>
    private static void ReadOwnership()
    {
        try
        {
            // Convert.ToInt32 accepts any integer or enum value. For example, flags 6 give 6 & 4 =
            // 4, so the mod owns the fog, while flags 3 give 0.
            _ownsFog = _ownership != null && (Convert.ToInt32(_ownership.GetValue(null)) & FogOwned) != 0;
        }
        catch (Exception ex)
        {
            // With the property cleared, a later Changed event reads false without throwing again.
            _ownership = null;
            _ownsFog = false;
            PortalPreviewPlugin.Log?.LogWarning(
                $"WeatherOverhaul's ownership could not be read ({ex.GetType().Name}: {ex.Message}); " +
                "portals follow the game's fog switch.");
        }
    }

    private static void Probe()
    {
        if (_probed)
        {
            return;
        }

        _probed = true;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Assemblies without NightLighting are skipped, so the mod is recognised by that type
            // alone.
            if (assembly.GetType("WeatherOverhaul.NightLighting") is not { } lighting)
            {
                continue;
            }

            // Matching the exact parameter list and return type ensures CreateDelegate gets a
            // method whose signature fits the Func.
            if (lighting.GetMethod("Ambient", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Color), typeof(Color), typeof(float) }, null) is { } ambient && ambient.ReturnType == typeof(Color))
            {
                _ambient = (Func<Color, Color, float, Color>)Delegate.CreateDelegate(
                    typeof(Func<Color, Color, float, Color>), ambient);
                PortalPreviewPlugin.Diag("WeatherOverhaul found: destinations take its night ambient.");
            }

            if (assembly.GetType("WeatherOverhaul.BuiltInFog") is { } air
                && air.GetMethod("Density", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float) }, null) is { } density && density.ReturnType == typeof(float))
            {
                // A bound delegate avoids reflection work on every per-frame call.
                _fogDensity = (Func<EnvSetup, float, float, float, float>)Delegate.CreateDelegate(
                    typeof(Func<EnvSetup, float, float, float, float>), density);
                PortalPreviewPlugin.Diag("WeatherOverhaul found: destinations take its air's fog density.");
            }

            if (assembly.GetType("WeatherOverhaul.Ownership") is { } ownership
                && ownership.GetProperty("Current", BindingFlags.Public | BindingFlags.Static) is { } current)
            {
                _ownership = current;
                // The handler is added with a null target because the event is static.
                ownership.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static)
                    ?.AddEventHandler(null, new Action(ReadOwnership));
                // The event fires only on later changes, so the current flags are read once here.
                ReadOwnership();
            }

            // The search stops at the first assembly with NightLighting, so the fog and ownership
            // types are sought only in that assembly.
            break;
        }
    }
}
