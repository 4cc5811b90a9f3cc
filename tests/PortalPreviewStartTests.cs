/*
 * PortalPreviewStart starts the plugin "003_PortalPreview" once per test process over an older
 * settings file, keeps the migrated file as it was then, and runs console lines for other tests.
 * The tests check that the older file was moved into five numbered sections with renamed values,
 * that Harmony patches were applied, and, in separate processes, how a fresh folder and another
 * plugin's settings are handled.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using BepInEx;
using PortalPreview;
using Xunit;

/// <summary>Starts 003 once, over a settings file of an older release.</summary>
static class PortalPreviewStart
{
    /// <summary>
    /// Settings version 1 with the old section names and values, which the start must migrate.
    /// </summary>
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

    /// <summary>
    /// The first call writes OlderFile, starts the plugin and records the migrated file; a non-null
    /// Migrated marks the start as done, so later calls just return the plugin.
    /// </summary>
    public static BaseUnityPlugin Plugin()
    {
        string path = Path.Combine(Start.Root, "config", "ru.renvitia.portalpreview.cfg");
        if (Migrated != null) return Start.Plugin("003_PortalPreview");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, OlderFile);
        BaseUnityPlugin plugin = Start.Plugin("003_PortalPreview");
        // Read straight after the start, before any test changes a setting.
        Migrated = LegacySettings.Read(path);
        return plugin;
    }

    /// <summary>Runs a line through the game's console and returns what it printed.</summary>
    public static List<string> Console(string line)
    {
        // Makes sure the plugin is started and a console exists before running the line.
        Plugin();
        if (!global::Console.instance) Start.Spawn<global::Console>();
        // Counts the buffer first, so only the lines this command printed are returned.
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
        // "Capture mode = DuringTeleport" becomes "Snapshot updates = EveryTrip".
        Assert.Equal("EveryTrip", saved[("5 - Snapshots", "Snapshot updates")]);
        Assert.Equal("5", saved[("2 - Portal views", "Max visible portals")]);
        Assert.Equal("80", saved[("4 - Quality", "Radius")]);
        // "Aggressive" becomes "On" and "High" becomes "Auto"; the version is raised from 1 to 4.
        Assert.Equal("On", saved[("4 - Quality", "Hidden geometry")]);
        Assert.Equal("Auto", saved[("4 - Quality", "Preview quality")]);
        Assert.Equal("4", saved[("1 - General", "Settings version")]);
        Assert.Equal("Custom", saved[("1 - General", "Hardware profile")]);
        Assert.True(HarmonyPatched());
    }

    /// <summary>
    /// True when TeleportWorld.Awake carries a Harmony patch owned by this plugin's GUID.
    /// </summary>
    static bool HarmonyPatched() => HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(TeleportWorld), "Awake"))?.Owners.Contains(PortalPreviewPlugin.GUID) == true;

    [Fact]
    public void ANewFileRunsNoMigrationOrTakesTheEarlierPluginsSettings()
    {
        string fresh = Path.Combine(Start.Root, "fresh");
        // An empty folder prints no migration message and still gets a version 4 file.
        Assert.DoesNotContain("now follow the hardware profile", StartInAProcessOfItsOwn(fresh));
        Assert.Equal("4", LegacySettings.Read(Path.Combine(fresh, "config", PortalPreviewPlugin.GUID + ".cfg"))[("1 - General", "Settings version")]);

        string carry = Path.Combine(Start.Root, "carry");
        Directory.CreateDirectory(Path.Combine(carry, "config"));
        // The other plugin's file: General disabled, Capture mode OnFirstLink, Approach radius 30.
        File.WriteAllText(Path.Combine(carry, "config", LegacySettings.FastLoadingGuid + ".cfg"),
            "[General]\nEnabled = false\n[Portal preview]\nEnabled = true\nCapture mode = OnFirstLink\nApproach radius = 30\n");
        Assert.Contains("now follow the hardware profile", StartInAProcessOfItsOwn(carry));
        Dictionary<(string Section, string Key), string> saved = LegacySettings.Read(Path.Combine(carry, "config", PortalPreviewPlugin.GUID + ".cfg"));
        Assert.Equal("false", saved[("1 - General", "Enabled")]);
        Assert.Equal("30", saved[("2 - Portal views", "Approach radius")]);
        // OnFirstLink becomes WhenChanged, and General's "Enabled = false" is carried over.
        Assert.Equal("WhenChanged", saved[("5 - Snapshots", "Snapshot updates")]);
        Assert.Equal("4", saved[("1 - General", "Settings version")]);
    }

    /// <summary>The example's start of 003 over the given BepInEx folder, with no input; returns what it printed.</summary>
    static string StartInAProcessOfItsOwn(string root)
    {
        // Runs the Loader assembly with dotnet over the given BEPINEX_ROOT; closing input means it
        // gets none, and it must exit with code 0.
        ProcessStartInfo start = new("dotnet", [typeof(Loader).Assembly.Location, "003_PortalPreview"])
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["BEPINEX_ROOT"] = root;
        using Process process = Process.Start(start);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }
}
