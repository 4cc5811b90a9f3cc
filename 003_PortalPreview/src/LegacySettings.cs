namespace PortalPreview;

using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

// User settings of earlier releases and of FastLoading's configuration.
internal static class LegacySettings
{
    internal const string FastLoadingGuid = "ru.renvitia.valheimframebudget";

    // Values read from FastLoading's configuration by CarryOver.
    internal static Dictionary<(string Section, string Key), string> CarriedOver;

    // Every "Section/Key" entry of a BepInEx configuration file. Comments and malformed lines are ignored.
    internal static Dictionary<(string Section, string Key), string> Read(string path)
    {
        // Entries that come before any section header are stored under the empty section name.
        Dictionary<(string Section, string Key), string> values = new();
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A header is a trimmed line that starts with '[' and ends with ']'. Its name is
            // trimmed too, so "[ Quality ]" gives "Quality".
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                section = line[1..^1].Trim();
                continue;
            }
            int assign = line.IndexOf('=');
            // This skips lines with no '=' and lines whose key would be empty. Only the first '='
            // splits the line, so "a = b=c" gives key "a" and value "b=c". A later duplicate key
            // overwrites an earlier one.
            if (assign <= 0) continue;
            values[(section, line[..assign].Trim())] = line[(assign + 1)..].Trim();
        }
        return values;
    }

    internal static Dictionary<(string Section, string Key), string> TryRead(string path)
    {
        // Null means the file could not be read. Every migration taking these values returns early
        // on null.
        try { return Read(path); }
        catch (Exception e)
        {
            PortalPreviewPlugin.Log.LogWarning("The configuration could not be read for renamed settings (" + e.Message + "); they keep their defaults.");
            return null;
        }
    }

    // A saved "Capture mode" becomes "Snapshot updates" unless the file already has the new setting.
    internal static void MigrateRenamed(ConfigFile cfg, Dictionary<(string Section, string Key), string> values)
    {
        if (values == null || !values.TryGetValue((Sections.OldPreview, "Capture mode"), out string mode)
            || values.ContainsKey((Sections.Snapshots, "Snapshot updates"))) return;
        SnapshotUpdates? value = SnapshotUpdatesMigration.FromCaptureMode(mode);
        // A capture mode that FromCaptureMode does not map leaves Snapshot updates unchanged. The
        // old entry is still dropped and the file saved, so the rename runs only once.
        if (value != null) PortalPreviewPlugin.Cfg.SnapshotUpdates.Value = value.Value;
        // The orphan is removed before Save so the old key is not written back to the file.
        DropOrphan(cfg, new ConfigDefinition(Sections.OldPreview, "Capture mode"));
        cfg.Save();
        PortalPreviewPlugin.Log.LogInfo("Capture mode = " + mode + " became Snapshot updates = " + PortalPreviewPlugin.Cfg.SnapshotUpdates.Value + ".");
    }

    // Settings still saved under their old section get that value in their numbered section; the old entries
    // are dropped from the file.
    internal static void MoveSections(ConfigFile cfg, Dictionary<(string Section, string Key), string> values)
    {
        if (values == null) return;

        int moved = 0;
        // Automatic saving is suspended so each SetSerializedValue does not rewrite the file. The
        // finally block restores it even if setting a value throws.
        bool save = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            // The loop runs over a copy of the keys because values are set on the entries while it
            // runs.
            foreach (ConfigDefinition definition in new List<ConfigDefinition>(cfg.Keys))
            {
                string old = Sections.Old(definition.Key);
                if (definition.Section == old) continue;
                // A value already saved under the numbered section wins over the old one.
                if (values.ContainsKey((definition.Section, definition.Key)) || !values.TryGetValue((old, definition.Key), out string value)) continue;
                cfg[definition].SetSerializedValue(value);
                // The moved value is recorded under the new section so the later migrations, which
                // read this dictionary, find it there.
                values[(definition.Section, definition.Key)] = value;
                moved++;
            }
            // Entries left behind in the old sections.
            foreach ((string Section, string Key) key in values.Keys)
            {
                if (key.Section != Sections.OldGeneral && key.Section != Sections.OldPreview) continue; // already a new section: read by its entry
                if (DropOrphan(cfg, new ConfigDefinition(key.Section, key.Key))) moved++;
            }
        }
        finally { cfg.SaveOnConfigSet = save; }

        // The file is written only if an entry was moved or an orphan removed.
        if (moved == 0) return;
        cfg.Save();
        PortalPreviewPlugin.Log.LogInfo("Settings moved to the numbered sections.");
    }

    // Gives each defined setting that has no value under its own section the value saved under its old section.
    private static void AliasSections(ConfigFile cfg, Dictionary<(string Section, string Key), string> values)
    {
        foreach (ConfigDefinition definition in cfg.Keys)
        {
            // An existing value under the setting's own section is never overwritten by the old
            // section's value.
            if (values.ContainsKey((definition.Section, definition.Key))
                || !values.TryGetValue((Sections.Old(definition.Key), definition.Key), out string value)) continue;
            values[(definition.Section, definition.Key)] = value;
        }
    }

    // Drops a configuration entry whose definition no setting of this plugin has (renamed or moved settings)
    // and returns whether one was removed; the file's orphan stash is a non-public property, absent on older
    // BepInEx versions, in which case the entry stays and keeps its value.
    private static bool DropOrphan(ConfigFile cfg, ConfigDefinition definition)
    {
        try
        {
            // The property is looked up by reflection. The lookup yields null when it is absent,
            // and then nothing is removed.
            Dictionary<ConfigDefinition, string> stash = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
            // Remove returns false when the definition was not stashed, so only a real removal
            // counts.
            return stash != null && stash.Remove(definition);
        }
        catch (Exception e)
        {
            PortalPreviewPlugin.Diag("The old '" + definition.Key + "' setting stays in the file (" + e.Message + ").");
            return false;
        }
    }

    internal static void CarryOver(ConfigFile cfg, string legacyPath)
    {
        // Without the predecessor's file there is nothing to carry over, and CarriedOver stays
        // unset.
        if (!File.Exists(legacyPath)) return;

        Dictionary<(string Section, string Key), string> values;
        try { values = Read(legacyPath); }
        catch (Exception e)
        {
            PortalPreviewPlugin.Log.LogError("FastLoading's settings could not be read (" + e.Message + "); defaults are used.");
            return;
        }
        // The old preview section's Enabled key marks the file as holding this preview's settings.
        // Without it the file is left alone.
        if (!values.ContainsKey((Sections.OldPreview, "Enabled"))) return; // nothing of ours to carry

        // FastLoading's own switch in the shared section.
        bool sharedPresent = values.ContainsKey((Sections.OldGeneral, "Enabled"));
        // A missing or unparsable value counts as false. sharedPresent keeps a missing key apart
        // from one set to false.
        bool sharedEnabled = IsTrue(values, (Sections.OldGeneral, "Enabled"));

        // Settings saved under their old section are read under their new one as well.
        AliasSections(cfg, values);

        // The values are published before any entry is set, including the aliased old-section
        // values.
        CarriedOver = values;
        int carried = 0;
        bool save = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            foreach (ConfigDefinition definition in cfg.Keys)
            {
                ConfigEntryBase entry = cfg[definition];
                // Enabled is combined rather than copied. For example, old preview Enabled = true
                // with shared General Enabled = false gives off. A missing shared or
                // numbered-section key does not turn it off.
                if (definition.Section == Sections.General && definition.Key == "Enabled")
                {
                    // Off when either side had the preview off.
                    bool on = IsTrue(values, (Sections.OldPreview, "Enabled")) && (!sharedPresent || sharedEnabled)
                              && (!values.ContainsKey((Sections.General, "Enabled")) || IsTrue(values, (Sections.General, "Enabled")));
                    entry.BoxedValue = on;
                    carried++;
                    continue;
                }
                // Every other setting takes the saved text as it stands, whether from its own
                // section or aliased from its old one.
                if (values.TryGetValue((definition.Section, definition.Key), out string value))
                {
                    entry.SetSerializedValue(value);
                    carried++;
                    continue;
                }
                // The old Capture mode is used only when no Snapshot updates value was found
                // above.
                if (definition.Section == Sections.Snapshots && definition.Key == "Snapshot updates"
                    && values.TryGetValue((Sections.OldPreview, "Capture mode"), out string mode)
                    && SnapshotUpdatesMigration.FromCaptureMode(mode) is SnapshotUpdates migrated)
                {
                    entry.BoxedValue = migrated;
                    carried++;
                }
            }
        }
        finally { cfg.SaveOnConfigSet = save; }

        // The file is saved even when nothing was carried.
        cfg.Save();
        PortalPreviewPlugin.Diag("Carried " + carried + " portal preview settings over from FastLoading's configuration.");
    }

    private static bool IsTrue(Dictionary<(string Section, string Key), string> values, (string Section, string Key) key)
        => values.TryGetValue(key, out string value) && bool.TryParse(value, out bool flag) && flag;

    // Files before settings version 2: Resolution, Max visible portals and Max resident snapshots follow the
    // hardware profile (0) unless the saved profile keeps individual limits. A file that could not be read is
    // marked version 1.
    internal static void MigrateIndividualLimits(ConfigFile cfg, Dictionary<(string Section, string Key), string> values, bool existingFile)
    {
        PreviewConfig c = PortalPreviewPlugin.Cfg;
        if (values == null)
        {
            // An unreadable existing file is marked version 1. A later run that can read it then
            // still sees a version below 2 and migrates.
            if (existingFile)
            {
                c.SettingsVersion.Value = 1;
                cfg.Save();
            }
            return;
        }
        // A missing or unparsable version is treated as older than 2.
        if (values.TryGetValue((Sections.General, "Settings version"), out string saved)
            && int.TryParse(saved, out int version) && version >= 2) return;

        string profile = null;
        // If the numbered section has no Hardware profile, the first one found in any section is
        // used, in dictionary order.
        if (!values.TryGetValue((Sections.General, "Hardware profile"), out profile))
            foreach (KeyValuePair<(string Section, string Key), string> pair in values)
                if (pair.Key.Key == "Hardware profile") { profile = pair.Value; break; }

        if (!HardwareTiers.KeepsIndividualLimits(profile))
        {
            bool save = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                // 0 means the value follows the hardware profile.
                c.FrozenPortalResolution.Value = 0;
                c.FrozenPortalMaxVisible.Value = 0;
                c.FrozenPortalMaxResident.Value = 0;
            }
            finally { cfg.SaveOnConfigSet = save; }
        }
        // The version goes straight to 4. The other migrations read the saved version from the
        // dictionary, not from this entry, so they still run for this file.
        c.SettingsVersion.Value = 4;
        cfg.Save();
        PortalPreviewPlugin.Log.LogInfo(HardwareTiers.KeepsIndividualLimits(profile)
            ? "Resolution, Max visible portals and Max resident snapshots keep their values; they now override any hardware profile."
            : "Resolution, Max visible portals and Max resident snapshots now follow the hardware profile (0); set one above 0 to override it.");
    }

    // Files before settings version 3: a saved Aggressive hidden geometry becomes On, any other value Auto.
    internal static void MigrateHiddenGeometry(ConfigFile cfg, Dictionary<(string Section, string Key), string> values)
    {
        if (values == null) return;
        if (values.TryGetValue((Sections.General, "Settings version"), out string saved)
            && int.TryParse(saved, out int version) && version >= 3) return;

        // Without a saved Hidden geometry value, the version is not raised here.
        if (!values.TryGetValue((Sections.Quality, "Hidden geometry"), out string mode)) return;

        // The match is trimmed and ignores case. For example, " aggressive" gives On, and "Off"
        // gives Auto.
        HiddenGeometryMode migrated = string.Equals(mode.Trim(), "Aggressive", StringComparison.OrdinalIgnoreCase)
            ? HiddenGeometryMode.On : HiddenGeometryMode.Auto;
        PreviewConfig c = PortalPreviewPlugin.Cfg;
        bool save = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            c.HiddenGeometry.Value = migrated;
            c.SettingsVersion.Value = 4;
        }
        finally { cfg.SaveOnConfigSet = save; }
        cfg.Save();
        PortalPreviewPlugin.Log.LogInfo("Hidden geometry = " + mode.Trim() + " became " + migrated + ".");
    }

    // High was the former default of Preview quality: files before settings version 4 that still hold it
    // follow Auto. Any other value stays.
    internal static void MigratePreviewQuality(ConfigFile cfg, Dictionary<(string Section, string Key), string> values)
    {
        if (values == null) return;
        if (values.TryGetValue((Sections.General, "Settings version"), out string saved)
            && int.TryParse(saved, out int version) && version >= 4) return;

        // Only a saved High counts. A missing value leaves the current setting alone.
        bool wasDefault = values.TryGetValue((Sections.Quality, "Preview quality"), out string quality)
            && string.Equals(quality.Trim(), nameof(PreviewQualitySetting.High), StringComparison.OrdinalIgnoreCase);
        PreviewConfig c = PortalPreviewPlugin.Cfg;
        bool save = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            if (wasDefault) c.PreviewQuality.Value = PreviewQualitySetting.Auto;
            // The version is raised to 4 whether or not the quality changed, so this step runs
            // once per file.
            c.SettingsVersion.Value = 4;
        }
        finally { cfg.SaveOnConfigSet = save; }
        cfg.Save();
        if (wasDefault)
            PortalPreviewPlugin.Log.LogInfo("Preview quality = High, the former default, became Auto.");
    }
}
