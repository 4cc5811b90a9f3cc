/*
 * Declares enumerations for hardware tier, measured load, the hardware profile setting and hidden
 * geometry mode; the file holds no logic.
 */
using UnityEngine;

namespace PortalPreview
{
    internal enum HardwareTier
    {
        Low = 0,
        Medium = 1,
        High = 2,
        Ultra = 3
    }

    internal enum MeasuredLoad
    {
        Normal,
        Reduced,
        Minimal
    }

    internal enum HardwareProfileSetting
    {
        /// <summary>
        /// Auto takes zero, so each named tier here sits one above its HardwareTier value, with Low
        /// at 1 against 0.
        /// </summary>
        Auto = 0,
        Low = 1,
        Medium = 2,
        High = 3,
        Ultra = 4,
        Custom = 5
    }

    public enum HiddenGeometryMode
    {
        Auto = 0,
        Off = 1,
        On = 2
    }
}
