/*
 * Answers two questions about objects drawn by VPO's indirect renderer: whether a renderer is
 * really drawn, and which game material sits behind a VPO replacement material. Probe finds VPO's
 * types and material map by reflection, at most once after a session exists, and every public
 * method calls it first. Original inverts VPO's map into a cache. The cache is rebuilt when the
 * map's size changes, or once per frame when a replacement material misses the cache. Any failure
 * to read the map turns the lookup off for good, and materials then pass through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace PortalPreview;

/// <summary>
/// Reads VPO's indirect renderer through reflection. It tells whether an indirect instance draws a renderer
/// that was switched off, and which of the game's materials VPO replaced.
/// </summary>
internal static class VpoBridge
{
    /// <summary>
    /// The key looked up in BepInEx's Chainloader.PluginInfos to tell whether VPO is loaded at all.
    /// </summary>
    private const string Guid = "dev.ontrigger.vpo";

    /// <summary>
    /// Stays false while VPO is installed but no session exists, so Probe retries on every call
    /// until then.
    /// </summary>
    private static bool _probed;
    private static Type _instanceType;
    private static IDictionary _replacements;

    // Maps VPO's replacement materials back to the game's originals.
    private static readonly Dictionary<Material, Material> Originals = new Dictionary<Material, Material>();
    /// <summary>
    /// The -1 starting values never match a map count or a frame number, so the first lookup always
    /// builds the cache.
    /// </summary>
    private static int _originalsCount = -1;
    private static int _originalsFrame = -1;

    /// <summary>
    /// Whether the renderer is drawn. An enabled renderer is drawn unless rendering is forced off. A disabled
    /// renderer is drawn only when VPO's indirect instance draws it instead.
    /// </summary>
    internal static bool Drawn(Renderer renderer)
    {
        // A disabled renderer can still appear on screen through VPO, so it is handed to
        // DrawsInstead; forceRenderingOff only matters for an enabled renderer.
        if (!renderer.enabled)
        {
            return DrawsInstead(renderer);
        }

        return !renderer.forceRenderingOff;
    }

    /// <summary>
    /// Whether an active VPO indirect instance draws this disabled renderer.
    /// </summary>
    internal static bool DrawsInstead(Renderer renderer)
    {
        if (renderer.enabled || !Probe())
        {
            return false;
        }

        // The cast cannot fail, because Probe clears _instanceType unless that type derives from
        // Behaviour.
        return renderer.TryGetComponent(type: _instanceType, out Component instance) && ((Behaviour)instance).isActiveAndEnabled;
    }

    /// <summary>
    /// The material the game used before VPO replaced it with <paramref name="material"/>. When VPO replaced
    /// nothing, or its map cannot be read, the material itself is returned.
    /// </summary>
    internal static Material Original(Material material)
    {
        if (material == null || !Probe() || _replacements == null)
        {
            return material;
        }

        // Fast path. An original that Unity has since destroyed compares equal to null, so it
        // falls through to a rebuild.
        if (Originals.TryGetValue(material, out Material original) && original != null)
        {
            return original;
        }

        // The map is rebuilt when VPO's map changes size, and at most once per frame when a material
        // that VPO replaced is asked for.
        if (_replacements.Count != _originalsCount
         || (_originalsFrame != Time.frameCount && material.name.EndsWith(" (IndirectRenderer)", StringComparison.Ordinal)))
        {
            try
            {
                // VPO's map goes from the game's material to its replacement; the cache stores the
                // reverse. If two originals share a replacement, the later entry wins.
                Originals.Clear();
                foreach (DictionaryEntry entry in _replacements)
                {
                    if (entry.Key is Material key && key != null && entry.Value is Material value && value != null)
                    {
                        Originals[value] = key;
                    }
                }
                // Recording the count and frame is what stops a repeated miss from rebuilding
                // again within the same frame.
                _originalsCount = _replacements.Count;
                _originalsFrame = Time.frameCount;
            }
            catch (Exception ex)
            {
                // With _replacements null, the guard at the top of Original returns every later
                // material unchanged.
                _replacements = null;
                Originals.Clear();
                PortalPreviewPlugin.Log?.LogWarning(
                    $"VPO's material map could not be read ({ex.GetType().Name}: {ex.Message}); " +
                    "portal views keep VPO's materials for what it draws.");
                return material;
            }
        }

        // A material VPO never replaced is still missing after the rebuild and comes back as
        // itself.
        return Originals.TryGetValue(material, out original) && original != null ? original : material;
    }

    private static bool Probe()
    {
        if (_probed)
        {
            return _instanceType != null;
        }

        // Without VPO the probe is final, so later calls return false at once.
        if (!Chainloader.PluginInfos.ContainsKey(Guid))
        {
            _probed = true;
            return false;
        }

        // The assemblies are not searched until a session has started.
        if (ZNet.instance == null)
        {
            return false;
        }

        // Marked before the scan, so a failed search is never repeated.
        _probed = true;

        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // The ??= keeps the first match while the loop still walks every assembly.
            _instanceType ??= assembly.GetType("IndirectRendering.IndirectInstance");
            _replacements ??= assembly.GetType("ValheimPerformanceOptimizations.Patches.IndirectRendering.PieceMaterialReplacer")
                ?.GetField("ReplacementByMaterial", BindingFlags.NonPublic | BindingFlags.Static)
                ?.GetValue(null) as IDictionary;
        }

        // A type that is not a Behaviour could not be tested with isActiveAndEnabled, so it is
        // dropped.
        if (_instanceType != null && !typeof(Behaviour).IsAssignableFrom(_instanceType))
        {
            _instanceType = null;
        }

        if (_instanceType == null)
        {
            PortalPreviewPlugin.Log?.LogInfo(
                "VPO is installed without an indirect renderer this preview knows (VPO 1, or a later one that " +
                "renamed it): captures take what Unity draws.");
        }
        else if (_replacements == null)
        {
            PortalPreviewPlugin.Log?.LogWarning(
                "VPO's indirect renderer found, its material map not: what it draws is captured with VPO's " +
                "materials, and such a view shows it only while VPO is installed.");
        }
        else
        {
            PortalPreviewPlugin.Diag("VPO's indirect renderer found: what it draws is captured with the game's materials.");
        }

        return _instanceType != null;
    }
}
