using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PortalPreview
{
    // Soft ties into WeatherOverhaul: when it is loaded, the night ambient and the built-in fog density are
    // read from it through reflection, so there is no build time reference. Every read is guarded so an absent or
    // incompatible mod leaves the normal values, and a failing read falls back to them.
    internal static class WeatherOverhaulBridge
    {
        /// <summary>
        /// Set before the scan so a failing or fruitless search runs only once; a mod loaded later
        /// is never seen.
        /// </summary>
        private static bool _probed;
        private static Func<Color, Color, float, Color> _ambient;
        private static Func<EnvSetup, float, float, float, float> _fogDensity;
        private static PropertyInfo _ownership;
        private static bool _ownsFog;

        internal static Color Ambient(Color ambient, Color dayAmbient, float night)
        {
            Probe();
            if (_ambient == null)
                return ambient;
            try
            {
                return _ambient(ambient, dayAmbient, night);
            }
            catch (Exception e)
            {
                // Cleared so later calls return the game's ambient without retrying the call that
                // threw.
                _ambient = null; // do not keep failing on every environment change
                PortalPreviewPlugin.Log?.LogWarning(
                    $"WeatherOverhaul's night lighting could not be read ({e.GetType().Name}: {e.Message}); portals keep the game's ambient.");
                return ambient;
            }
        }

        internal static float FogDensity(EnvSetup setup, float density, float dayFraction, float height)
        {
            Probe();
            if (_fogDensity == null)
                return density;
            try
            {
                float d = _fogDensity(setup, density, dayFraction, height);
                // A NaN, infinite or negative result would break the preview's fog, so the game's
                // density is kept instead.
                return (float.IsNaN(d) || float.IsInfinity(d) || d < 0f) ? density : d;
            }
            catch (Exception e)
            {
                // Cleared on first failure; from then on the game's density is returned directly.
                _fogDensity = null;
                PortalPreviewPlugin.Log?.LogWarning(
                    $"WeatherOverhaul's air could not be read ({e.GetType().Name}: {e.Message}); portals keep the game's fog density.");
                return density;
            }
        }

        // Ownership is a flags value; Fog is the flag 4.
        private const int FogOwned = 4;

        internal static bool OwnsFog
        {
            get
            {
                // Probing here lets the first read of the flag subscribe to ownership changes
                // before answering.
                Probe();
                return _ownsFog;
            }
        }

        private static void ReadOwnership()
        {
            try
            {
                // Any value convertible to int is accepted; with Current at 6, 6 & 4 is nonzero,
                // so fog counts as owned.
                _ownsFog = _ownership != null && (Convert.ToInt32(_ownership.GetValue(null)) & FogOwned) != 0;
            }
            catch (Exception e)
            {
                // Dropping the property makes later change events read false without throwing
                // again.
                _ownership = null;  // do not keep failing on every change
                _ownsFog = false;   // unreadable states assume WeatherOverhaul yielded
                PortalPreviewPlugin.Log?.LogWarning(
                    $"WeatherOverhaul's ownership could not be read ({e.GetType().Name}: {e.Message}); portals follow the game's fog switch.");
            }
        }

        private static void Probe()
        {
            if (_probed)
                return;
            _probed = true;

            // Only the first assembly that defines NightLighting is used; the loop breaks after it
            // even if no member matched.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type nightLighting = assembly.GetType("WeatherOverhaul.NightLighting");
                if (nightLighting == null)
                    continue;

                MethodInfo ambient = nightLighting.GetMethod(
                    "Ambient", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(Color), typeof(Color), typeof(float) }, null);
                // The return type is checked because GetMethod matches parameters only, and
                // CreateDelegate would throw on a mismatch.
                if (ambient != null && ambient.ReturnType == typeof(Color))
                {
                    _ambient = (Func<Color, Color, float, Color>)Delegate.CreateDelegate(
                        typeof(Func<Color, Color, float, Color>), ambient);
                    PortalPreviewPlugin.Diag("WeatherOverhaul found: destinations take its night ambient.");
                }

                Type fog = assembly.GetType("WeatherOverhaul.BuiltInFog");
                // BuiltInFog is looked up in the same assembly as NightLighting, so a lone
                // BuiltInFog elsewhere is ignored.
                MethodInfo density = fog?.GetMethod(
                    "Density", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float) }, null);
                if (density != null && density.ReturnType == typeof(float))
                {
                    _fogDensity = (Func<EnvSetup, float, float, float, float>)Delegate.CreateDelegate(
                        typeof(Func<EnvSetup, float, float, float, float>), density);
                    PortalPreviewPlugin.Diag("WeatherOverhaul found: destinations take its air's fog density.");
                }

                // WeatherOverhaul reports whether it owns the game's fog switch; portals follow the same switch.
                // The bridge listens for ownership changes instead of polling.
                Type ownership = assembly.GetType("WeatherOverhaul.Ownership");
                _ownership = ownership?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                if (_ownership != null)
                {
                    // Without a Changed event the flag is read once here and stays at that value.
                    ownership.GetEvent("Changed", BindingFlags.Public | BindingFlags.Static)
                        ?.AddEventHandler(null, new Action(ReadOwnership));
                    ReadOwnership();
                }
                break;
            }
        }
    }
}
