/*
 * Records a portal's rune colour, lights, and selected particle colours once, then tints them from
 * those originals. Repeated Apply calls therefore do not compound. Hue keeps each original's
 * brightness, taken as its largest channel, and its alpha, while taking the RGB of the new colour.
 * Particle start colours carry the chosen colour, and lifetime gradients and material colours are
 * reduced to grey. Dispose puts every recorded value back once, skipping objects that have been
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PortalPreview;

/// <summary>Captures a portal's original colours once, tints them, and restores them on dispose.</summary>
internal sealed class PortalGlowVisuals : IDisposable
{
    private static readonly int[] ColorIds = { Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_TintColor"), Shader.PropertyToID("_EmissionColor") };

    private readonly TeleportWorld _portal;
    private readonly Color _runes;
    private readonly List<(Light Light, Color Original)> _lights = new();
    private readonly List<ParticleTint> _particles = new();
    private readonly List<MaterialTint> _materials = new();
    private bool _disposed;

    internal PortalGlowVisuals(TeleportWorld portal)
    {
        _portal = portal;
        // The rune colour is recorded before the target-found check, so it can be restored even
        // when no lights or particles are captured.
        _runes = portal.m_colorTargetfound;
        if (!portal.m_target_found) return;
        // includeInactive is true, so children that are currently hidden are captured too.
        foreach (var light in portal.m_target_found.GetComponentsInChildren<Light>(true))
            _lights.Add((light, light.color));
        foreach (var system in portal.m_target_found.GetComponentsInChildren<ParticleSystem>(true))
        {
            string name = system.name;
            // Only flames, sparks and the suction particles are tinted.
            if (name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) < 0 &&
                name.IndexOf("spark", StringComparison.OrdinalIgnoreCase) < 0 &&
                !name.Equals("suck particles", StringComparison.OrdinalIgnoreCase)) continue;
            _particles.Add(new ParticleTint { System = system, Start = system.main.startColor,
                Lifetime = system.colorOverLifetime.color });
            Renderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) continue;
            // Each material slot is handled separately, because property blocks are set per slot
            // index.
            foreach (var (material, index) in renderer.sharedMaterials.Select((m, i) => (m, i)))
            {
                if (material == null) continue;
                // original is kept untouched for Dispose. live falls back to the renderer-wide
                // block when the slot has none, so colours set at renderer level are still found.
                var original = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(original, index);
                var live = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(live, index);
                if (live.isEmpty) renderer.GetPropertyBlock(live);
                var colors = new Dictionary<int, Color>();
                foreach (int id in ColorIds)
                {
                    // A colour in the block takes precedence over the shared material's value.
                    // Only properties that the material declares are recorded.
                    if (material.HasProperty(id))
                        colors[id] = live.HasColor(id) ? live.GetColor(id) : material.GetColor(id);
                }
                // Materials with none of the three colour properties are skipped entirely.
                if (colors.Count > 0)
                    _materials.Add(new MaterialTint { Renderer = renderer, Index = index,
                        Original = original, Colors = colors });
            }
        }
    }

    /// <summary>
    /// Multiplies component-wise. For example, original (0.5, 0.2, 0.1, 0.8) with hue (0, 1, 0)
    /// gives (0, 1, 0, 0.8) × (0.5, 0.5, 0.5, 1) = (0, 0.5, 0, 0.8).
    /// </summary>
    internal static Color Hue(Color original, Color hue) =>
        new Color(hue.r, hue.g, hue.b, original.a) *
        new Color(original.maxColorComponent, original.maxColorComponent,
            original.maxColorComponent, 1f);

    internal void Apply(Color color)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(PortalGlowVisuals));
        // Computed from the captured _runes and not from the current value, so re-applying with a
        // new colour does not compound.
        _portal.m_colorTargetfound = Hue(_runes, color);
        foreach (var (light, original) in _lights)
            if (light) light.color = Hue(original, color);
        foreach (var saved in _particles)
        {
            if (!saved.System) continue;
            var main = saved.System.main;
            main.startColor = Tint(saved.Start, color);
            var lifetime = saved.System.colorOverLifetime;
            // Tinting with white turns each lifetime key into grey at its own brightness. The
            // particle's hue then comes from the tinted start colour.
            lifetime.color = Tint(saved.Lifetime, Color.white);
        }
        foreach (var saved in _materials)
        {
            if (!saved.Renderer) continue;
            // Reads the current block and overwrites only the recorded colour ids, so other
            // properties in the block survive.
            var block = new MaterialPropertyBlock();
            saved.Renderer.GetPropertyBlock(block, saved.Index);
            if (block.isEmpty) saved.Renderer.GetPropertyBlock(block);
            // Each recorded colour becomes grey at its maximum channel, with its alpha kept.
            foreach (var (id, original) in saved.Colors) block.SetColor(id, Hue(original, Color.white));
            saved.Renderer.SetPropertyBlock(block, saved.Index);
        }
    }

    private static Gradient Tint(Gradient original, Color color)
    {
        // colorKeys returns an array that is changed here, and a new Gradient is built from it.
        // The saved original is left intact for Dispose, and its alpha keys are reused as they
        // are.
        var keys = original.colorKeys;
        for (int i = 0; i < keys.Length; i++) keys[i].color = Hue(keys[i].color, color);
        var gradient = new Gradient { mode = original.mode };
        gradient.SetKeys(keys, original.alphaKeys);
        return gradient;
    }

    /// <summary>
    /// The default branch covers the remaining modes, such as Gradient and RandomColor. It resets
    /// mode so that RandomColor is not turned into a plain gradient.
    /// </summary>
    private static ParticleSystem.MinMaxGradient Tint(
        ParticleSystem.MinMaxGradient original, Color color) => original.mode switch
    {
        ParticleSystemGradientMode.Color => new(Hue(original.color, color)),
        ParticleSystemGradientMode.TwoColors =>
            new(Hue(original.colorMin, color), Hue(original.colorMax, color)),
        ParticleSystemGradientMode.TwoGradients =>
            new(Tint(original.gradientMin, color), Tint(original.gradientMax, color)),
        _ => new(Tint(original.gradient, color)) { mode = original.mode },
    };

    public void Dispose()
    {
        // Repeat calls do nothing. Once this has run, Apply throws ObjectDisposedException.
        if (_disposed) return;
        _disposed = true;
        if (_portal) _portal.m_colorTargetfound = _runes;
        foreach (var (light, original) in _lights) if (light) light.color = original;
        foreach (var saved in _particles)
        {
            if (!saved.System) continue;
            var main = saved.System.main;
            main.startColor = saved.Start;
            var lifetime = saved.System.colorOverLifetime;
            lifetime.color = saved.Lifetime;
        }
        foreach (var saved in _materials)
            if (saved.Renderer) saved.Renderer.SetPropertyBlock(
                saved.Original.isEmpty ? null : saved.Original, saved.Index);
    }

    private sealed class ParticleTint
    {
        internal ParticleSystem System;
        internal ParticleSystem.MinMaxGradient Start, Lifetime;
    }

    private sealed class MaterialTint
    {
        internal Renderer Renderer;
        internal int Index;
        internal MaterialPropertyBlock Original;
        internal Dictionary<int, Color> Colors;
    }
}
