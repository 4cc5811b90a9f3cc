using System;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// The limits that depend on the machine, from the Hardware profile setting: a named profile
    /// sets its tier, Auto (and Custom, from older versions, or a number that names no tier)
    /// detects one. Resolution, Max visible portals and Max resident snapshots above 0 replace
    /// the tier's value for that setting only.
    /// Under Auto the timed cost of view updates in play lowers the values left at 0/Auto.
    /// </summary>
    internal static class HardwareProfile
    {
        /// <summary>
        /// What a tier needs, in the order Low, Medium, High, Ultra: video memory and RAM in MB
        /// (4, 6 and 10 GB cards; 8, 16 and 32 GB of RAM, a little under the nominal size, which
        /// machines report short) and CPU threads. The preview's video memory on a tier stays
        /// around a fifth of such a card on Low and Medium and a third on High and Ultra, leaving
        /// the rest to the game and other programs.
        /// </summary>
        private static readonly int[] VideoMegabytes = { 0, 3800, 5800, 9800 };
        private static readonly int[] RamMegabytes = { 0, 7600, 15600, 31000 };
        private static readonly int[] Threads = { 0, 4, 8, 12 };

        private static readonly int[] Views = { 2, 4, 6, 8 };
        private static readonly int[] Resident = { 4, 8, 12, 16 };
        private static readonly int[] Resolutions = { 512, 768, 1024, 1536 };
        /// <summary>Seconds an image capture is kept for a snapshot out of view.</summary>
        private static readonly float[] IdleSeconds = { 30f, 60f, 120f, 300f };

        private static HardwareTier? _detected;
        private static MeasuredLoad _level;

        /// <summary>Set by 'frozenportal load'; null lets the measured load decide.</summary>
        internal static MeasuredLoad? ForcedLoad;

        /// <summary>Three view updates were timed and the frame time is known.</summary>
        internal static bool MeasuredValid { get; private set; }

        /// <summary>Median cost of one view update at the current eye capture limit, ms.</summary>
        internal static float MeasuredCostMs { get; private set; }

        /// <summary>Median time of a play frame without a view update, ms.</summary>
        internal static float MeasuredBaseMs { get; private set; }

        private static bool FollowsMachine
        {
            get
            {
                HardwareProfileSetting setting = PortalPreviewPlugin.Cfg.HardwareProfile.Value;
                return setting == HardwareProfileSetting.Auto || setting == HardwareProfileSetting.Custom
                       || !Enum.IsDefined(setting);
            }
        }

        internal static HardwareTier Tier
        {
            get
            {
                return FollowsMachine ? Detected
                    : (HardwareTier)((int)PortalPreviewPlugin.Cfg.HardwareProfile.Value - 1);
            }
        }

        /// <summary>The highest tier whose video memory, RAM and threads this machine has.</summary>
        private static HardwareTier Detected
        {
            get
            {
                if (_detected == null)
                {
                    int tier = (int)HardwareTier.Ultra;
                    while (tier > 0 && (SystemInfo.graphicsMemorySize < VideoMegabytes[tier]
                                        || SystemInfo.systemMemorySize < RamMegabytes[tier]
                                        || SystemInfo.processorCount < Threads[tier])) tier--;
                    _detected = (HardwareTier)tier;
                }
                return _detected.Value;
            }
        }

        /// <summary>The load in use: forced, else measured under Auto, else Normal.</summary>
        internal static MeasuredLoad Measured
        {
            get { return ForcedLoad ?? (FollowsMachine ? _level : MeasuredLoad.Normal); }
        }

        internal static int MaxVisiblePortals
        {
            get
            {
                int setting = PortalPreviewPlugin.Cfg.FrozenPortalMaxVisible.Value;
                if (setting > 0) return setting;
                return Measured == MeasuredLoad.Minimal ? Math.Min(3, Views[(int)Tier]) : Views[(int)Tier];
            }
        }

        internal static int MaxResidentSnapshots
        {
            get
            {
                int setting = PortalPreviewPlugin.Cfg.FrozenPortalMaxResident.Value;
                return setting > 0 ? setting : Resident[(int)Tier];
            }
        }

        internal static int PortalResolution
        {
            get
            {
                int setting = PortalPreviewPlugin.Cfg.FrozenPortalResolution.Value;
                if (setting > 0) return setting;
                int resolution = Resolutions[(int)Tier];
                MeasuredLoad load = Measured;
                return load == MeasuredLoad.Minimal ? Math.Min(512, resolution)
                    : load == MeasuredLoad.Reduced ? Math.Min(768, resolution) : resolution;
            }
        }

        internal static PreviewQuality PreviewQuality
        {
            get
            {
                PreviewQualitySetting setting = PortalPreviewPlugin.Cfg.PreviewQuality.Value;
                PreviewQuality quality = PreviewQualityPolicy.Resolve(setting, Tier);
                // A measured load above Normal caps Auto at Medium.
                return setting == PreviewQualitySetting.Auto && Measured != MeasuredLoad.Normal
                       && quality > PreviewQuality.Medium ? PreviewQuality.Medium : quality;
            }
        }

        /// <summary>On or Off as set; Auto is On for Low and Medium, Off for High and Ultra.</summary>
        internal static HiddenGeometryMode HiddenGeometry
        {
            get
            {
                HiddenGeometryMode mode = PortalPreviewPlugin.Cfg.HiddenGeometry.Value;
                if (mode != HiddenGeometryMode.Auto) return mode;
                return Tier <= HardwareTier.Medium ? HiddenGeometryMode.On : HiddenGeometryMode.Off;
            }
        }

        /// <summary>Panorama resolution; 0 follows the tier: 512 Low and Medium, 1024 High and Ultra.</summary>
        internal static int BackdropSize
        {
            get
            {
                int setting = PortalPreviewPlugin.Cfg.PanoramaResolution.Value;
                if (setting > 0) return setting;
                return Tier <= HardwareTier.Medium ? 512 : 1024;
            }
        }

        /// <summary>
        /// Face size of a view's sky, which shows the panorama: the panorama resolution in use.
        /// </summary>
        internal static int CaptureSkySize { get { return BackdropSize; } }

        internal static float CaptureIdleSeconds { get { return IdleSeconds[(int)Tier]; } }

        /// <summary>
        /// Takes the measured cost of a view update at the reference size (2048) and the median
        /// play frame; the load level changes through <see cref="CaptureBudgetPolicy.Level"/>.
        /// </summary>
        internal static void UpdateMeasured(bool valid, float refCostMs, float frameMedianMs, int eyeCaptureLimit)
        {
            MeasuredValid = valid;
            MeasuredCostMs = valid ? CaptureBudgetPolicy.CostAt(refCostMs, eyeCaptureLimit) : 0f;
            MeasuredBaseMs = frameMedianMs;
            MeasuredLoad level = CaptureBudgetPolicy.Level(_level, valid, refCostMs);
            if (level == _level) return;
            _level = level;
            PortalPreviewPlugin.Log.LogInfo(string.Format("[portal preview] View updates take {0:F1} ms at 2048; load {1}. {2}",
                refCostMs, level, Describe()));
        }

        /// <summary>The detected hardware and the values in use.</summary>
        internal static string Describe()
        {
            return string.Format("Hardware profile {0}: tier {1} (detected {2}: {3} MB video memory, {4} MB RAM, {5} CPU threads); ",
                       PortalPreviewPlugin.Cfg.HardwareProfile.Value, Tier, Detected,
                       SystemInfo.graphicsMemorySize, SystemInfo.systemMemorySize, SystemInfo.processorCount) +
                   string.Format("resolution {0}, up to {1} views, {2} resident snapshots, preview quality {3}, ",
                       PortalResolution, MaxVisiblePortals, MaxResidentSnapshots, PreviewQuality) +
                   string.Format("hidden geometry {0}, panorama {1}, captures kept {2:F0} s; load {3} ({4}).",
                       HiddenGeometry, BackdropSize, CaptureIdleSeconds, Measured,
                       ForcedLoad != null ? "forced"
                       : MeasuredValid ? string.Format("view update {0:F1} ms", MeasuredCostMs) : "not measured");
        }
    }

    internal static class HardwareTiers
    {
        /// <summary>
        /// A file saved before settings version 2 keeps its Resolution, Max visible portals and
        /// Max resident snapshots only under Custom, the profile that used them then.
        /// </summary>
        internal static bool KeepsIndividualLimits(string savedProfile)
        {
            return savedProfile != null
                   && string.Equals(savedProfile.Trim(), nameof(HardwareProfileSetting.Custom), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Face size of a kept point-light shadow map: 256 Low, 512 Medium, 1024 High and Ultra.</summary>
        internal static int KeptShadowResolution(HardwareTier tier)
        {
            return tier == HardwareTier.Low ? 256 : tier == HardwareTier.Medium ? 512 : 1024;
        }
    }
}
