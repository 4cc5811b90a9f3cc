/*
 * Builds the ordered list of actions for one portal snapshot probe, each action coming from
 * Execute applied to a method of a shared ProbeContext. The context carries the camera, textures,
 * previous bytes and timing lists from step to step, so the actions must run in the order yielded:
 * Begin, twelve ticks of captures, three rounds of centre captures, then Finish.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview
{
    internal static partial class PortalSnapshotProbe
    {
        [StructLayout(LayoutKind.Auto)]
        private struct CaptureBatch
        {
            public PortalCapture capture;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ReadbackResult
        {
            public RenderTexture face;
            public Texture2D read;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct OwnedSets
        {
            public List<UnityEngine.Object> owned;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RimCoverage
        {
            public List<float> rim;
        }

        private static class ProbeState
        {
            public static Action<bool, string> completion;
        }

        private sealed partial class ProbeContext
        {
            public string archive;
            public string report;
            public string label;
            public PortalSnapshot snapshot;
            public GameObject cameraObject;
            public Camera camera;
            public Texture2D pixel;
            public ValLamp.Steps0D steps;
            public ValLamp.Steps0D centreSteps;
            public RenderTexture centreCapture;
            public byte[] previous;
            public List<double> together;
            public List<double> faces;
            public List<double> peaks;
            public List<double> commits;
            public List<double>[] centreStages;
            public double peak;
        }

        /// <summary>
        /// Nothing runs until the sequence is enumerated, and each call builds a fresh context, so
        /// separate runs share no state except the static completion callback. The sequence holds
        /// 164 actions in all: Begin, 84 tick captures, 78 centre captures and Finish.
        /// </summary>
        private static IEnumerable<Action> Steps(string archive, string report, string label)
        {
            ProbeContext context = new ProbeContext();
            context.archive = archive;
            context.report = report;
            context.label = label;
            context.snapshot = null;
            context.cameraObject = null;
            context.camera = null;
            context.pixel = null;
            context.steps = null;
            context.centreSteps = null;
            context.centreCapture = null;
            context.previous = null;
            context.together = new List<double>();
            context.faces = new List<double>();
            context.peaks = new List<double>();
            context.commits = new List<double>();
            // Each of the five slots gets its own list in the loop below, so no stage list is left
            // null or shared between stages.
            context.centreStages = new List<double>[5];
            for (int same = 0; same < context.centreStages.Length; same = same + 1)
            {
                context.centreStages[same] = new List<double>();
            }
            context.peak = 0.0;
            yield return context.Execute(context.Begin);

            // Each tick yields seven actions, a command-plus-target capture and then one capture
            // per face for faces 0 to 5, so twelve ticks yield 84.
            for (int tick = 0; tick < 12; tick = tick + 1)
            {
                yield return context.Execute(context.CaptureAfterCommandsPlusTarget);

                for (int face = 0; face < 6; face = face + 1)
                {
                    // The loop variable is copied so that each lambda keeps its own face number,
                    // even if it runs after the loop has moved on.
                    int index = face;
                    yield return context.Execute(() => context.CaptureAfterCompleteRender(index));
                }
            }

            // Each round recaptures the centre steps and then yields 25 candidate captures with
            // their own copied index, so three rounds yield 78 actions.
            for (int same = 0; same < 3; same = same + 1)
            {
                yield return context.Execute(context.RecaptureCentreSteps);

                for (int repetition = 0; repetition < 25; repetition = repetition + 1)
                {
                    int index = repetition;
                    yield return context.Execute(() => context.CaptureAfterCompleteCentreCandidate(index));
                }
            }

            yield return context.Execute(context.Finish);
        }
    }
}
