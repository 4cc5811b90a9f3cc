using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

using HarmonyLib;

namespace PortalPreview {
// Postfix patches that record the stock build-guide components as they start.
// A missing target method disables the patch through Prepare.
[HarmonyPatch]
internal static class Patch_CircleProjector_Noted {
    static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(CircleProjector), "Start", null, null);
    /// <summary>
    /// Returning false makes Harmony skip this patch instead of failing when the method is absent.
    /// </summary>
    static bool Prepare() => TargetMethod() != null;
    static void Postfix(CircleProjector __instance) =>
        BuildGuides.Noted(__instance);
}
[HarmonyPatch]
internal static class Patch_StationExtension_Noted {
    static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(StationExtension), "StartConnectionEffect",
            new[] { typeof(Vector3), typeof(float) }, null);
    static bool Prepare() => TargetMethod() != null;
    static void Postfix(StationExtension __instance) => BuildGuides.Noted(__instance);
}

// Collects the renderers of build guides so a capture can exclude them.
internal static class BuildGuides {
    static readonly HashSet<CircleProjector> Circles = new HashSet<CircleProjector>();
    static readonly HashSet<StationExtension> Lines = new HashSet<StationExtension>();
    static readonly FieldInfo PlacementMarker = AccessTools.Field(
        typeof(Player), "m_placementMarkerInstance");
    // The connection line object of a station extension. Looked up by name,
    // like PlacementMarker; a missing field skips these lines.
    static readonly FieldInfo ConnectionLine = AccessTools.Field(
        typeof(StationExtension), "m_connection");
    internal static void Noted(CircleProjector circle) {
        if (circle != null) Circles.Add(circle);
    }
    internal static void Noted(StationExtension extension) {
        if (extension != null) Lines.Add(extension);
    }
    internal static void Collect(HashSet<UnityEngine.Renderer> excluded) {
        // Destroyed entries are dropped first.
        Circles.RemoveWhere(circle => circle == null);
        foreach (CircleProjector circle in Circles)
            Add(circle.gameObject, excluded);
        Lines.RemoveWhere(extension => extension == null);
        // Continuous connections are skipped.
        if (ConnectionLine != null) foreach (StationExtension extension in Lines) {
            // Lines with m_continousConnection set stay in captures.
            if (extension.m_continousConnection) continue;
            GameObject line = ConnectionLine.GetValue(extension) as GameObject;
            if (line != null) Add(line, excluded);
        }
        // Every player's placement marker, not only the local one.
        if (PlacementMarker != null) foreach (Player player in
            Player.GetAllPlayers()) {
            if (player == null) continue;
            GameObject marker = PlacementMarker.GetValue(player) as
                GameObject;
            if (marker != null) Add(marker, excluded);
        }
    }
    static void Add(GameObject root, HashSet<UnityEngine.Renderer> excluded) {
        // The true argument includes inactive children, so guides hidden at the time are still
        // excluded.
        foreach (UnityEngine.Renderer renderer in root.GetComponentsInChildren
            <UnityEngine.Renderer>(true)) {
            if (renderer != null) excluded.Add(renderer);
        }
    }
}

}
