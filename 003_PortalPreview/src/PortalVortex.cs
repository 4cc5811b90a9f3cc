/*
 * Fades the black swirl particle renderers of a portal. It scales the alpha of their material
 * colour through a shared property block, or turns rendering off when the material has no colour
 * property. Swirl renderers are found by name once per portal and cached. Each renderer's own
 * property block is saved the first time it is faded. BeginFrame clears the touched set, each Fade
 * adds to it, and EndFrame restores any faded renderer that was not touched that frame; RestoreAll
 * restores all of them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>Fades the portal's native black swirl independently from its beam and frame.</summary>
    internal static class PortalVortex
    {
        /// <summary>
        /// Per-renderer record of the property block it had before any fade and the last visibility
        /// applied. Visibility starts at -1, so the first fade always writes.
        /// </summary>
        private sealed class FadeState
        {
            public MaterialPropertyBlock Original;
            public float Visibility;
        }

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly Dictionary<TeleportWorld, Renderer[]> Swirls =
            new Dictionary<TeleportWorld, Renderer[]>();
        private static readonly Dictionary<Renderer, FadeState> Faded =
            new Dictionary<Renderer, FadeState>();
        private static readonly HashSet<Renderer> Touched = new HashSet<Renderer>();
        private static readonly List<Renderer> Untouched = new List<Renderer>();
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        internal static void Fade(Transform portalTransform, float progress)
        {
            var portal = portalTransform != null ? portalTransform.GetComponent<TeleportWorld>() : null;
            if (portal == null) return;
            // The search runs once per portal. A portal with no target object at that moment
            // caches an empty array and is not searched again.
            if (!Swirls.TryGetValue(portal, out var swirls))
            {
                var found = new List<Renderer>();
                if (portal.m_target_found != null)
                    foreach (var renderer in portal.m_target_found
                                                   .GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (renderer.name == "Black_suck") found.Add(renderer);
                swirls = found.ToArray();
                Swirls[portal] = swirls;
            }
            Fade(swirls, progress);
        }

        internal static void Fade(Renderer[] swirls, float progress)
        {
            // Progress 0 leaves the swirl fully visible and 1 hides it; progress 0.3 gives
            // visibility 0.7.
            var visibility = 1f - Mathf.Clamp01(progress);
            foreach (var renderer in swirls)
            {
                if (renderer == null) continue;
                Touched.Add(renderer);
                if (!Faded.TryGetValue(renderer, out var state))
                {
                    state = new FadeState { Original = new MaterialPropertyBlock(), Visibility = -1f };
                    renderer.GetPropertyBlock(state.Original);
                    Faded.Add(renderer, state);
                }
                // Renderers already at this visibility are skipped, so an unchanged fade writes no
                // property block.
                if (Mathf.Approximately(state.Visibility, visibility)) continue;
                state.Visibility = visibility;
                var material = renderer.sharedMaterial;
                if (material != null && material.HasProperty(ColorId))
                {
                    var color = material.GetColor(ColorId);
                    color.a *= visibility;
                    Block.Clear();
                    // The renderer's current block is copied first only when it had one of its
                    // own, so its other properties survive the colour override.
                    if (!state.Original.isEmpty) renderer.GetPropertyBlock(Block);
                    Block.SetColor(ColorId, color);
                    renderer.SetPropertyBlock(Block);
                }
                else renderer.forceRenderingOff = visibility < 0.5f;
            }
        }

        internal static void BeginFrame() => Touched.Clear();

        internal static void EndFrame()
        {
            if (Faded.Count == Touched.Count) return;
            // Untouched renderers are collected first because Restore removes entries from Faded,
            // which cannot change while its keys are being enumerated.
            Untouched.Clear();
            foreach (var renderer in Faded.Keys)
                if (!Touched.Contains(renderer)) Untouched.Add(renderer);
            foreach (var renderer in Untouched) Restore(renderer);
        }

        internal static void RestoreAll()
        {
            Untouched.Clear();
            Untouched.AddRange(Faded.Keys);
            foreach (var renderer in Untouched) Restore(renderer);
            // The portal cache is dropped only once it holds more than 64 portals, which bounds
            // its growth.
            if (Swirls.Count > 64) Swirls.Clear();
        }

        private static void Restore(Renderer renderer)
        {
            if (renderer != null && Faded.TryGetValue(renderer, out var state))
            {
                // A null block clears the override on renderers that had no block of their own.
                renderer.SetPropertyBlock(state.Original.isEmpty ? null : state.Original);
                renderer.forceRenderingOff = false;
            }
            // Removal also runs for a destroyed renderer, which Unity compares equal to null, so
            // dead keys still leave Faded.
            Faded.Remove(renderer);
        }
    }
}
