/*
 * Builds a 64-bit hash of a set of placed objects. Each object's fields are mixed into one hash,
 * and those hashes are summed, so the order of Add calls does not change the result. It also
 * provides the file path and hex text forms used to store the value beside an archive.
 */
using System.Globalization;
using System.IO;

namespace PortalPreview
{
    /// <summary>Order-independent scene evidence stored beside an archive.
    /// It identifies a world/portal layout, independently of player id and timestamp.</summary>
    internal struct SceneFingerprint
    {
        private ulong _sum;
        private int _count;

        /// <summary>
        /// The count is mixed into the final value, so two sets of different sizes whose sums
        /// happen to match still differ.
        /// </summary>
        internal ulong Value => Mix(_sum ^ Mix((ulong)_count + 0x9E3779B97F4A7C15UL));
        internal int Count => _count;

        internal void Add(int prefab, long x, long y, long z, long rotation, uint revision)
        {
            var h = Mix((uint)prefab);
            h = Mix(h ^ (ulong)x);
            h = Mix(h ^ (ulong)y);
            h = Mix(h ^ (ulong)z);
            h = Mix(h ^ (ulong)rotation);
            h = Mix(h ^ revision);
            // Wrapping addition keeps the sum independent of order; adding the same object twice
            // counts it twice.
            _sum += h;
            _count++;
        }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        internal static string FilePath(string archivePath) =>
            Path.ChangeExtension(archivePath, ".fingerprint");

        internal static string Format(ulong value) => value.ToString("x16");

        internal static bool TryParse(string text, out ulong value) =>
            ulong.TryParse(text?.Trim(), NumberStyles.HexNumber,
                           CultureInfo.InvariantCulture, out value);
    }
}
