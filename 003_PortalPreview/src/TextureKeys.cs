/*
 * Derives a looser cache key from a '|'-separated texture key by dropping fields. It keeps the
 * first field, the name, and the next-to-last field.
 */
using System;

namespace PortalPreview
{
    /// <summary>Content-stable key forms used for cache lookup without weakening exact archive identity.</summary>
    internal static class TextureKeys
    {
        internal static bool TryNameKey(string key, out string nameKey)
        {
            nameKey = null;
            if (string.IsNullOrEmpty(key)) return false;
            var parts = key.Split('|');
            // At least six fields are needed. The name may contain '|' and spans from field 1 up
            // to the last four fields: a|b|c|1|2|x|y gives a|b|c|x.
            if (parts.Length < 6) return false;
            int last = parts.Length - 1;
            if (!int.TryParse(parts[last - 3], out _) || !int.TryParse(parts[last - 2], out _))
                return false;
            var name = string.Join("|", parts, 1, parts.Length - 5);
            nameKey = parts[0] + "|" + name + "|" + parts[last - 1];
            return true;
        }
    }
}
