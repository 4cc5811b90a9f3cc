/*
 * Declares the choices that settings and runtime state pick from. The *Setting enums put Auto
 * before the values of their matching enums, so HardwareProfileSetting.Low is 1 while
 * HardwareTier.Low is 0.
 */
namespace PortalPreview;

internal enum HardwareProfileSetting
{
    Auto,
    Low,
    Medium,
    High,
    Ultra,
    Custom,
}

internal enum HardwareTier
{
    Low,
    Medium,
    High,
    Ultra,
}

public enum HiddenGeometryMode
{
    Auto,
    Off,
    On,
}

internal enum MeasuredLoad
{
    Normal,
    Reduced,
    Minimal,
}

internal enum PortalEdgeStyle
{
    None,
    Vortex,
    Glow,
    Ripple,
    Smoke,
}

/// <summary>
/// Backed by a byte, so each value takes one byte.
/// </summary>
internal enum PortalPrecipitation : byte
{
    None,
    Rain,
    Snow,
}

internal enum PreviewQuality
{
    Low,
    Medium,
    High,
}

internal enum PreviewQualitySetting
{
    Auto,
    Low,
    Medium,
    High,
}

internal enum SnapshotUpdates
{
    WhenChanged,
    EveryTrip,
    Once,
}
