/*
 * The plug-in the loader starts, with the log, the bound settings and the session's diagnostic
 * switch that every part reads. Also declares the choices that settings and runtime state pick
 * from. The *Setting enums put Auto before the values of their matching enums, so
 * HardwareProfileSetting.Low is 1 while HardwareTier.Low is 0.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview;

[BepInPlugin(GUID, Name, Version)]
public class PortalPreviewPlugin : BaseUnityPlugin
{
    internal const string GUID = "ru.renvitia.portalpreview";
    internal const string Name = "PortalPreview";
    internal const string Version = "1.4.2";

    internal static ManualLogSource Log { get; private set; }

    /// <summary>
    /// The bound settings; null until they are bound, so callers that may run earlier test for
    /// null.
    /// </summary>
    internal static PreviewConfig Cfg { get; private set; }

    /// <summary>
    /// Diagnostic lines are written only while this is on ('frozenportal log on|off'). It is not
    /// saved, so every session starts with it off.
    /// </summary>
    internal static bool Verbose;

    internal static void Diag(string message)
    {
        if (Verbose) Log.LogInfo(message);
    }

    internal static void DiagWarning(string message)
    {
        if (Verbose) Log.LogWarning(message);
    }

    private Harmony _harmony;

    /// <summary>
    /// Older settings are read before binding, moved and migrated after it; then the session
    /// starts and the patches go in.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        // The loader writes a new settings file before Awake, so a file with no entry is a new one;
        // one that can't be read is an existing one.
        var values = LegacySettings.TryRead(Config.ConfigFilePath);
        bool existingFile = values == null || values.Count > 0;
        Cfg = new PreviewConfig(Config);
        LegacySettings.MoveSections(Config, values);
        LegacySettings.MigrateRenamed(Config, values);
        // Only a new settings file takes over the earlier plug-in's values, which the later steps then
        // read; with nothing carried they get null, as a new file is already in the current format.
        if (!existingFile)
        {
            LegacySettings.CarryOver(Config, Path.Combine(Paths.ConfigPath, LegacySettings.FastLoadingGuid + ".cfg"));
            values = LegacySettings.CarriedOver;
        }
        LegacySettings.MigrateIndividualLimits(Config, values, existingFile);
        LegacySettings.MigrateHiddenGeometry(Config, values);
        LegacySettings.MigratePreviewQuality(Config, values);
        FrozenPortals.AdoptLegacySnapshots();
        FrozenPortals.Initialize();
        _harmony = new Harmony(GUID);
        _harmony.PatchAll(typeof(PortalPreviewPlugin).Assembly);
        Camera.onPreCull += RememberMainCamera;
    }

    private void Update() => FrozenPortals.Tick();

    private void LateUpdate() => FrozenPortals.RenderFrame();

    private void OnDestroy()
    {
        Camera.onPreCull -= RememberMainCamera;
        PortalGlow.RestoreAll();
    }

    /// <summary>The main camera's pre-cull: its projection for this frame.</summary>
    private static void RememberMainCamera(Camera camera)
    {
        if (camera == Utils.GetMainCamera()) PortalView.RememberMotionProjection(camera);
    }
}

/// <summary>The portal's periodic update: the portal is seen this frame.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.UpdatePortal))]
internal static class Patch_TeleportWorld_Observe
{
    private static void Postfix(TeleportWorld __instance) => FrozenPortals.Observe(__instance);
}

/// <summary>The portal was just linked to another.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Connect))]
internal static class Patch_TeleportWorld_Linked
{
    private static void Postfix(TeleportWorld __instance) => FrozenPortals.Observe(__instance, true);
}

[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.SetText))]
internal static class Patch_TeleportWorld_TagChanged
{
    private static void Postfix(TeleportWorld __instance) => FrozenPortals.TagChanged(__instance);
}

/// <summary>A player entered the portal; whether they were already teleporting is read before the game's call.</summary>
[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
internal static class Patch_TeleportWorld_Traversed
{
    private static void Prefix(Player player, out bool __state) => __state = player != null && player.IsTeleporting();

    private static void Postfix(TeleportWorld __instance, Player player, bool __state) => FrozenPortals.Traversed(__instance, player, __state);
}

/// <summary>The teleport waits for the departure capture before the player is moved, and for the arrival capture after.</summary>
[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class Patch_Player_HoldTeleport
{
    private static bool Prefix(Player __instance, bool ___m_teleportArrived)
        => !(___m_teleportArrived ? FrozenPortals.HoldArrival(__instance) : FrozenPortals.HoldDeparture(__instance));
}

internal enum HardwareProfileSetting
{
    Auto,
    Low,
    Medium,
    High,
    Ultra,
    Custom,
}

internal enum HardwareTier
{
    Low,
    Medium,
    High,
    Ultra,
}

public enum HiddenGeometryMode
{
    Auto,
    Off,
    On,
}

internal enum MeasuredLoad
{
    Normal,
    Reduced,
    Minimal,
}

internal enum PortalEdgeStyle
{
    None,
    Vortex,
    Glow,
    Ripple,
    Smoke,
}

/// <summary>
/// Backed by a byte, so each value takes one byte.
/// </summary>
internal enum PortalPrecipitation : byte
{
    None,
    Rain,
    Snow,
}

internal enum PreviewQuality
{
    Low,
    Medium,
    High,
}

internal enum PreviewQualitySetting
{
    Auto,
    Low,
    Medium,
    High,
}

internal enum SnapshotUpdates
{
    WhenChanged,
    EveryTrip,
    Once,
}
