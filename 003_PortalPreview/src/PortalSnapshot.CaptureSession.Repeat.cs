/*
 * Hides the snapshot's captured and excluded renderers and switches off excluded lights for a
 * backdrop render, storing each original value, then puts all of them back. A value is stored only
 * if it is not already stored, so hiding twice before a restore keeps the first, real original.
 * The restore clears both dictionaries, so the next hide records the values afresh. Face decoding
 * unpremultiplies the copied pixels and, when distance bytes exist, derives compressed codes from
 * them.
 */
using System;
using UnityEngine;

namespace PortalPreview
{
    internal sealed partial class PortalSnapshot
    {
        private sealed partial class ar
        {
            internal void HideCapturedSources()
            {
                foreach (var source in snapshot._capturedSources)
                {
                    // Renderers that show only far mist, and backdrop water renderers, are not
                    // hidden and stay in the capture.
                    if (source == null || snapshot.ShowFarMistOnly(source) || IsBackdropWaterRenderer(source))
                        continue;

                    if (!hiddenStates.ContainsKey(source))
                        hiddenStates[source] = source.forceRenderingOff;
                    source.forceRenderingOff = true;
                }

                foreach (var source in snapshot._backdropExcludedSources)
                {
                    if (source == null) continue;
                    if (!hiddenStates.ContainsKey(source))
                        hiddenStates[source] = source.forceRenderingOff;
                    source.forceRenderingOff = true;
                }

                // Lights are searched for across the whole scene on every call, so lights added
                // since the last call are caught too.
                foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (light == null || !snapshot.ShouldExcludeCaptureSource(light.transform) || lightStates.ContainsKey(light))
                        continue;

                    lightStates[light] = light.enabled;
                    light.enabled = false;
                }
            }

            internal void RestoreCapturedSources()
            {
                foreach (var state in hiddenStates)
                {
                    if (state.Key != null)
                        state.Key.forceRenderingOff = state.Value;
                }
                hiddenStates.Clear();
                snapshot.PutBackLiveMist();
                foreach (var state in lightStates)
                {
                    if (state.Key != null)
                        state.Key.enabled = state.Value;
                }
                lightStates.Clear();
            }
        }

        private sealed class BackdropFace
        {
            public Color32[] pixels;
            public byte[] codes;
            public byte[] codesCompressed;
            public ar state;

            /// <summary>
            /// Decode works in place on pixels, which must already be filled, and leaves
            /// codesCompressed null when there are no codes.
            /// </summary>
            internal void Decode()
            {
                PortalSnapshot.Unpremultiply(pixels, state.size, state.linear);
                if (codes != null)
                    codesCompressed = PortalSnapshot.DistanceCodes(codes, pixels, state.size);
            }
        }
    }
}
