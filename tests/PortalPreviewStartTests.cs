using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using PortalPreview;
using Xunit;

/// <summary>Starts 003 once, over a settings file of an older release.</summary>
static class PortalPreviewStart
{
    public const string OlderFile = """
        [General]
        Enabled = true
        Hardware profile = Custom
        Settings version = 1

        [Portal preview]
        Capture mode = DuringTeleport
        Max visible portals = 5
        Radius = 80

        [4 - Quality]
        Hidden geometry = Aggressive
        Preview quality = High
        """;

    /// <summary>The settings file as the start left it, before any test changed a setting.</summary>
    public static Dictionary<(string Section, string Key), string> Migrated;

    public static BaseUnityPlugin Plugin()
    {
        string path = Path.Combine(Start.Root, "config", "ru.renvitia.portalpreview.cfg");
        if (Migrated != null) return Start.Plugin("003_PortalPreview");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, OlderFile);
        BaseUnityPlugin plugin = Start.Plugin("003_PortalPreview");
        Migrated = LegacySettings.Read(path);
        return plugin;
    }

    /// <summary>Runs a line through the game's console and returns what it printed.</summary>
    public static List<string> Console(string line)
    {
        Plugin();
        if (!global::Console.instance) Start.Spawn<global::Console>();
        int before = global::Console.instance.m_chatBuffer.Count;
        global::Console.instance.TryRunCommand(line);
        return global::Console.instance.m_chatBuffer.GetRange(before, global::Console.instance.m_chatBuffer.Count - before);
    }
}

public class PortalPreviewStartTests
{
    [Fact]
    public void StartMigratesAnOlderFileIntoTheFiveSections()
    {
        PortalPreviewStart.Plugin();
        Dictionary<(string Section, string Key), string> saved = PortalPreviewStart.Migrated;
        Assert.Equal(["1 - General", "2 - Portal views", "3 - Effects", "4 - Quality", "5 - Snapshots"],
            new SortedSet<string>(saved.Keys.Select(k => k.Section)));
        Assert.Equal("EveryTrip", saved[("5 - Snapshots", "Snapshot updates")]);
        Assert.Equal("5", saved[("2 - Portal views", "Max visible portals")]);
        Assert.Equal("80", saved[("4 - Quality", "Radius")]);
        Assert.Equal("On", saved[("4 - Quality", "Hidden geometry")]);
        Assert.Equal("Auto", saved[("4 - Quality", "Preview quality")]);
        Assert.Equal("4", saved[("1 - General", "Settings version")]);
        Assert.Equal("Custom", saved[("1 - General", "Hardware profile")]);
        Assert.True(HarmonyPatched());
    }

    static bool HarmonyPatched() => HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(TeleportWorld), "Awake"))?.Owners.Contains(PortalPreviewPlugin.GUID) == true;

    [Fact]
    public void ANewFileTakesTheEarlierPluginsSettingsAndLimitsFollowTheProfile()
    {
        PortalPreviewStart.Plugin();
        string dir = Path.Combine(Start.Root, "carry");
        Directory.CreateDirectory(dir);
        string legacy = Path.Combine(dir, LegacySettings.FastLoadingGuid + ".cfg");
        File.WriteAllText(legacy, "[General]\nEnabled = false\n[Portal preview]\nEnabled = true\nCapture mode = OnFirstLink\nApproach radius = 30\n");
        ConfigFile cfg = new(Path.Combine(dir, "new.cfg"), true);
        PreviewConfig config = new(cfg);
        LegacySettings.CarryOver(cfg, legacy);
        Assert.False(config.Enabled.Value);
        Assert.Equal(30f, config.FrozenPortalApproachRadius.Value);
        Assert.Equal(SnapshotUpdates.WhenChanged, config.SnapshotUpdates.Value);

        Assert.False(HardwareTiers.KeepsIndividualLimits("High"));
        Assert.True(HardwareTiers.KeepsIndividualLimits(" custom"));
    }
}
