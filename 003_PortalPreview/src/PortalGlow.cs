/*
 * Recolours a portal's glow through a component that the Harmony postfix adds in
 * TeleportWorld.Awake. While the custom glow setting is on, the component holds a
 * PortalGlowVisuals that records the original colours and tints them. When the setting is off,
 * that object is disposed, which restores the colours. ApplyAll re-evaluates active portals,
 * RestoreAll undoes the tint and removes the component, and EdgeColor gives the current glow
 * colour for other code.
 */
using HarmonyLib;
using UnityEngine;

namespace PortalPreview;

/// <summary>Tints a portal's runes, lights and flames in the configured glow colour.</summary>
internal sealed class PortalGlow : MonoBehaviour
{
    private static readonly Color VanillaEdge = new(1f, 0.42f, 0.12f, 1f);

    private TeleportWorld _portal;
    private PortalGlowVisuals _visuals;

    /// <summary>The enabled colour, with any alpha discarded.</summary>
    private static Color? Chosen
    {
        get
        {
            var cfg = PortalPreviewPlugin.Cfg;
            // A null config or CustomGlowColor set to false both give null, meaning no tint.
            if (cfg is not { CustomGlowColor.Value: true }) return null;
            var value = cfg.GlowColor.Value;
            return new Color(value.r, value.g, value.b, 1f);
        }
    }

    internal static void Attach(TeleportWorld portal)
    {
        // Portals without config, or whose ZNetView has no ZDO, get no component.
        if (PortalPreviewPlugin.Cfg is null || portal == null ||
            portal.GetComponent<ZNetView>()?.GetZDO() is null) return;
        // Reuses an existing component, so a repeated Attach does not stack several tints.
        var glow = portal.GetComponent<PortalGlow>() ?? portal.gameObject.AddComponent<PortalGlow>();
        glow._portal = portal;
        glow.Apply();
    }

    private void Apply()
    {
        if (_portal == null) return;
        var color = Chosen;
        if (color.HasValue)
        {
            // The visuals are created on first use only, so the originals are captured before any
            // tint. Later colours are computed from those originals.
            _visuals ??= new PortalGlowVisuals(_portal);
            _visuals.Apply(color.Value);
        }
        else
        {
            // Disposing restores the captured colours. Dropping the object means a later enable
            // captures fresh originals.
            _visuals?.Dispose();
            _visuals = null;
        }
    }

    internal static void ApplyAll()
    {
        // This overload skips inactive objects, so disabled portals are not re-tinted here;
        // RestoreAll does include them.
        foreach (var glow in Object.FindObjectsByType<PortalGlow>(FindObjectsSortMode.None)) glow.Apply();
    }
    /// <summary>
    /// The chosen colour is converted to linear, while VanillaEdge is returned as stored.
    /// </summary>
    internal static Color EdgeColor => Chosen?.linear ?? VanillaEdge;
    private void OnDestroy() => _visuals?.Dispose();

    /// <summary>Restores the original colours of every tinted portal and removes the
    /// component, inactive portals included.</summary>
    internal static void RestoreAll()
    {
        foreach (var glow in Object.FindObjectsByType<PortalGlow>(FindObjectsInactive.Include,
            FindObjectsSortMode.None))
        {
            glow._visuals?.Dispose();
            glow._visuals = null;
            // Destroy takes effect at the end of the frame, so the component is disabled first.
            // _visuals is already null when OnDestroy runs.
            glow.enabled = false;
            Object.Destroy(glow);
        }
    }
}

[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class Patch_TeleportWorld_Glow
{
    private static void Postfix(TeleportWorld __instance) => PortalGlow.Attach(__instance);
}
