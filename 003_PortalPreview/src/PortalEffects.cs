using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview;

/// <summary>
/// Hides the flame and fog particles of the game's own portal effect, and shows them again.
/// </summary>
internal static class PortalEffects
{
    /// <summary>
    /// Renderers this class turned off, so only those are turned back on.
    /// </summary>
    private static readonly HashSet<Renderer> Hidden = new();

    /// <summary>
    /// The particle renderers of the portal's effect, picked by name.
    /// </summary>
    internal static bool IsFlameOrFog(string name)
    {
        // Any name containing "flame" matches, in any case; the others must match the whole name.
        return name.IndexOf("flame", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
               name == "Black_suck" || name == "GroundFog" ||
               name.Equals("suck particles", System.StringComparison.OrdinalIgnoreCase);
    }

    internal static void Apply(TeleportWorld portal)
    {
        // A portal without its effect object has nothing to hide.
        if (portal == null || portal.m_target_found == null)
        {
            return;
        }
        Apply(portal.m_target_found.gameObject, PortalPreviewPlugin.Cfg.HideGamePortalEffect.Value);
    }

    /// <summary>
    /// Hides or shows again the effect's flame and fog renderers; returns how many there are.
    /// </summary>
    internal static int Apply(GameObject effect, bool hide)
    {
        int found = 0;
        // Inactive children are included, so renderers under a disabled effect are handled too.
        foreach (ParticleSystemRenderer renderer in effect.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (!IsFlameOrFog(renderer.name)) continue;
            found++;
            // Only renderers that were on are recorded, so the game's own disabled ones stay off
            // when showing again.
            if (hide && renderer.enabled)
            {
                renderer.enabled = false;
                Hidden.Add(renderer);
            }
            else if (!hide && Hidden.Remove(renderer))
            {
                renderer.enabled = true;
            }
        }
        // Counts matching renderers whether or not their state changed.
        return found;
    }

    internal static void ApplyAll()
    {
        // Removes destroyed renderers, which Unity's null check reports as null, so the set does
        // not keep dead entries.
        Hidden.RemoveWhere(renderer => renderer == null);
        foreach (TeleportWorld portal in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
        {
            Apply(portal);
        }
    }
}

/// <summary>
/// Hides each portal's effect as it wakes, when the setting asks for it.
/// </summary>
[HarmonyPatch(typeof(TeleportWorld), "Awake")]
internal static class Patch_TeleportWorld_HideGameEffect
{
    /// <summary>
    /// Cfg can still be null if a portal wakes before the plugin has loaded its settings.
    /// </summary>
    private static void Postfix(TeleportWorld __instance)
    {
        // Only hides here; showing again happens through ApplyAll when the setting changes.
        if (PortalPreviewPlugin.Cfg != null && PortalPreviewPlugin.Cfg.HideGamePortalEffect.Value)
        {
            PortalEffects.Apply(__instance);
        }
    }
}
