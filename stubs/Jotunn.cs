// Stand-in for Jotunn, the modding library: its mod GUID, the network compatibility attribute,
// the item and synchronisation events (raised by whoever drives the game stand-in) and the
// localisation manager, with the members the plug-ins use.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; } = enforce;
        public VersionStrictness EnforceSameVersion { get; } = strictness;
    }
}

namespace Jotunn.Configs
{
    /// <summary>Holds the namespace that 004 imports; no member of it is called.</summary>
    public static class ConfigsNamespace { }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
    }
}

namespace Jotunn.Managers
{
    public static class ItemManager
    {
        /// <summary>Raised after the game's item database has its items (ObjectDB in a world).</summary>
        public static event Action OnItemsRegistered;
        /// <summary>Raised after the main menu's item database has its items.</summary>
        public static event Action OnItemsRegisteredFejd;

        public static void RaiseItemsRegistered() => OnItemsRegistered?.Invoke();
        public static void RaiseItemsRegisteredFejd() => OnItemsRegisteredFejd?.Invoke();
    }

    public class ConfigurationSynchronizationEventArgs(bool initial, HashSet<string> updatedPluginGuids) : EventArgs
    {
        public bool InitialSynchronization { get; } = initial;
        public HashSet<string> UpdatedPluginGUIDs { get; } = updatedPluginGuids;
    }

    public static class SynchronizationManager
    {
        /// <summary>Raised when admin-only settings arrive from the server.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void RaiseConfigurationSynchronized(bool initial, params string[] pluginGuids)
            => OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(initial, new HashSet<string>(pluginGuids)));
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly Dictionary<string, Entities.CustomLocalization> _localizations = new();

        /// <summary>The calling mod's own localisation, made on first use.</summary>
        public Entities.CustomLocalization GetLocalization()
        {
            string mod = System.Reflection.Assembly.GetCallingAssembly().GetName().Name;
            if (!_localizations.TryGetValue(mod, out var localization)) _localizations[mod] = localization = new Entities.CustomLocalization();
            return localization;
        }
    }
}

/// <summary>Display hints for the settings manager, kept in the setting's description tags.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public bool? Browsable;
    public int? Order;
}
