/*
 * Declares enumerations for portal edge style, precipitation, snapshot update timing and preview
 * quality, both as a setting with Auto and as a level without it.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PortalPreview
{
    internal enum PortalEdgeStyle
    {
        None = 0,
        Vortex = 1,
        Glow = 2,
        Ripple = 3,
        Smoke = 4
    }

    /// <summary>
    /// Backed by a byte rather than an int, so each value takes one byte.
    /// </summary>
    internal enum PortalPrecipitation : byte
    {
        None = 0,
        Rain = 1,
        Snow = 2
    }

    internal enum SnapshotUpdates
    {
        WhenChanged = 0,
        EveryTrip = 1,
        Once = 2
    }

    internal enum PreviewQualitySetting
    {
        /// <summary>
        /// Auto takes zero, so Low through High sit one above their PreviewQuality values.
        /// </summary>
        Auto = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    internal enum PreviewQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
