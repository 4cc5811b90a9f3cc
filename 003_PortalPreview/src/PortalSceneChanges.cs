/*
 * Computes a ulong fingerprint of the persistent networked objects within a radius of a point, and
 * keeps it in a file beside a portal archive. Measure collects objects from the surrounding zones,
 * keeps those within exact range, classifies each prefab once, and adds a quantized record for
 * each to a SceneFingerprint. Moving objects add only their prefab, standing objects add position
 * and rotation, and terrain objects also add their data revision. Load, Store and Clear manage the
 * file as the text "1 " plus the formatted value. Forget empties the static caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Portable fingerprint of materially altered standing persistent ZDOs around a portal.
    /// Quantizes positions to 5 cm and rotations to whole degrees; ordinary history revisions alone are inert.
    /// </summary>
    internal static class PortalSceneChanges
    {
        private const float StandingStep = 0.05f;
        private const float ZoneSize = 64f;

        private enum Kind { Ignored, Moving, Standing, Terrain }
        /// <summary>
        /// Classification per prefab hash, filled lazily by KindOf and kept until Forget.
        /// </summary>
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();
        private static readonly List<ZDO> Found = new List<ZDO>();

        /// <summary>Ask for the zones covering the radius and test exact distance.</summary>
        internal static ulong? Measure(Vector3 center, float radius)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null) return null;
            Found.Clear();
            // Zones are 64 units wide. Example: a radius of 100 searches ceil(100/64) = 2 zones
            // around the centre zone, and a radius of zero or less still searches 1.
            int range = Mathf.Max(1, Mathf.CeilToInt(radius / ZoneSize));
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center),
                new SimulationDistance(range, 0, false), Found, null);
            SceneFingerprint fingerprint = new SceneFingerprint();
            float radiusSquared = radius * radius;
            foreach (ZDO zdo in Found)
            {
                // Zones return a square area, so the exact squared distance test that follows
                // trims it to the radius.
                if (zdo == null || !zdo.Persistent) continue;
                Vector3 p = zdo.GetPosition();
                if ((p - center).sqrMagnitude > radiusSquared) continue;
                int prefab = zdo.GetPrefab();
                Kind kind = KindOf(prefab);
                if (kind == Kind.Ignored) continue;
                // Only the prefab is added, so moving a ship or cart leaves the value unchanged,
                // while adding or removing one changes it.
                if (kind == Kind.Moving) { fingerprint.Add(prefab, 0, 0, 0, 0, 0); continue; }
                Vector3 euler = zdo.GetRotation().eulerAngles;
                // Packs three whole-degree angles, each 0 to 359, into one number with no overlap.
                // Example: 10, 20, 30 gives (3600 + 20) * 360 + 30 = 1303230.
                long orientation = (Degrees(euler.x) * 360L + Degrees(euler.y)) * 360L
                    + Degrees(euler.z);
                fingerprint.Add(prefab, Step(p.x, StandingStep), Step(p.y, StandingStep), Step(p.z, StandingStep), orientation,
                    // Heightmap payloads stay outside ordinary ZDO revisions but change collision in place.
                    kind == Kind.Terrain ? zdo.DataRevision : 0);
            }
            Found.Clear();
            return fingerprint.Value;
        }

        private static long Step(float value, float step)
        {
            // Rounds to the nearest 5 cm step. Example: 1.23 / 0.05 = 24.6, which gives 25.
            return (long)Math.Round(value / step);
        }

        private static long Degrees(float angle)
        {
            // Wraps into 0 to 359 for negative angles too. Example: -1 gives 359, and 360 gives 0.
            return ((long)Math.Round(angle) % 360 + 360) % 360;
        }

        private static Kind KindOf(int prefab)
        {
            Kind kind;
            if (Kinds.TryGetValue(prefab, out kind)) return kind;
            GameObject asset = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            // A prefab that ZNetScene does not know is treated as standing, so it still counts
            // toward the fingerprint.
            if (asset == null) kind = Kind.Standing;
            else if (asset.GetComponent<Character>() != null || asset.GetComponent<ItemDrop>() != null
                     || asset.GetComponent<Ragdoll>() != null || asset.GetComponent<Projectile>() != null
                     || asset.GetComponent<Fish>() != null) kind = Kind.Ignored;
            else if (asset.GetComponent<TerrainComp>() != null) kind = Kind.Terrain;
            else if (asset.GetComponent<Ship>() != null || asset.GetComponent<Vagon>() != null) kind = Kind.Moving;
            // Other network-synced transforms are ignored.
            else if (asset.GetComponent<ZSyncTransform>() != null) kind = Kind.Ignored;
            else kind = Kind.Standing;
            Kinds[prefab] = kind;
            return kind;
        }

        internal static ulong? Load(string archivePath)
        {
            try
            {
                string path = SceneFingerprint.FilePath(archivePath);
                if (!File.Exists(path)) return null;
                string[] parts = File.ReadAllText(path).Split(' ');
                ulong value;
                // Accepts only the exact form "1 <value>"; any other content returns null, as a
                // missing file does.
                return parts.Length == 2 && parts[0] == "1" && SceneFingerprint.TryParse(parts[1], out value)
                    ? (ulong?)value : null;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        internal static void Store(string archivePath, ulong value)
        {
            // Written through PortalArchive.AtomicWrite, so the value is replaced in a single
            // step.
            PortalArchive.AtomicWrite(SceneFingerprint.FilePath(archivePath),
                Encoding.ASCII.GetBytes("1 " + SceneFingerprint.Format(value)), false);
        }

        internal static void Clear(string archivePath)
        {
            // A missing file, or one that cannot be deleted, is silently ignored.
            try { File.Delete(SceneFingerprint.FilePath(archivePath)); }
            catch (IOException) {}
            catch (UnauthorizedAccessException) {}
        }

        internal static void Forget()
        {
            // Clearing Kinds makes every prefab be classified again against the current ZNetScene.
            Kinds.Clear();
            Found.Clear();
        }
    }
}
