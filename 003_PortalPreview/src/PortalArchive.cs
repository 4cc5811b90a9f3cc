/*
 * Saves meshes, materials and textures as content-hashed blob files under a directory's "blobs"
 * folder and loads them back as new Unity objects. Writing goes through Blob, which runs a writer
 * delegate into an in-memory payload, fills byte ranges reserved for queued GPU readbacks, hashes
 * the result, and then either queues it to a bounded background writer inside a batch or writes it
 * at once. A batch is opened by BeginBatch, and CompleteBatch or EndBatch must close it so that
 * pending readbacks and writes are finished or discarded. Reading opens blobs by hash, from a
 * prefetcher when one is running, and caches each result in _read so one hash yields one object;
 * every object created is appended to the caller's owned list. Game textures are recorded by a
 * descriptive key and resolved through a static, time-sliced weak index of loaded textures, with a
 * pixel-copy fallback whose hash is cached across instances. Static probe methods round-trip real
 * data through these paths and write reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Unity.Collections;
using Object = UnityEngine.Object;

namespace PortalPreview
{
    internal sealed class PortalArchive
    {
        /// <summary>
        /// Archive root; the constructor creates its "blobs" subfolder, and every blob path is
        /// built from it.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Maps each source object to the hash already produced for it, so an object referenced
        /// many times is serialized once per instance; WriteTexture also uses it to reuse an asset
        /// fallback hash.
        /// </summary>
        private readonly Dictionary<Object, string> _written = new Dictionary<Object, string>();
        /// <summary>
        /// Read cache keyed by a prefix ("mesh:", "material:", "texture:" or "bundle texture:")
        /// plus a hash or texture key. TryRead keeps any object listed here when it rolls back a
        /// failed attempt, so a retry reuses completed work.
        /// </summary>
        private readonly Dictionary<string, Object> _read = new Dictionary<string, Object>();
        /// <summary>
        /// The caller's list, shared and not copied. Reads append every object they create; TryRead
        /// removes and destroys the entries added during an attempt that has to be retried.
        /// </summary>
        private readonly List<Object> _owned;
        /// <summary>
        /// Fallback cache entries created during a batch. Their files may still be queued, so their
        /// verification stamps are taken only in CompleteBatch after all writes have drained.
        /// </summary>
        private readonly List<AssetBlob> _writtenAssetBlobs = new List<AssetBlob>();
        /// <summary>
        /// Default limit for the longer side of fallback texture copies; FallbackTextureLimit
        /// starts at this value.
        /// </summary>
        internal const int ProductionFallbackTextureLimit = 2048;
        /// <summary>
        /// When ProbeForcePortableTextures is set, ReadTexture skips loaded game textures and uses
        /// stored copies, or nothing for deferred records. _newCopyBytes sums the estimated size of
        /// the new fallback copies made by this instance and is checked against
        /// NewTextureCopyBudget.
        /// </summary>
        internal static bool ProbeForcePortableTextures; long _newCopyBytes;
        internal int DeferredTextureCopies => _deferred.Count;
        internal int ReadDeferredTextureCopies => _readDeferredTextures.Count;
        /// <summary>
        /// Textures written as deferred records because the copy budget ran out; once a texture is
        /// in this set, later references to it are also written as deferred.
        /// </summary>
        readonly HashSet<Texture> _deferred = new HashSet<Texture>();
        /// <summary>
        /// Keys of deferred records met while reading, counted once each even when the record
        /// resolves to a cached texture.
        /// </summary>
        readonly HashSet<string> _readDeferredTextures = new HashSet<string>();
        /// <summary>
        /// Textures handled as bundled: they are written with record kinds 5 or 6 whatever their
        /// ownership. ReadTexture adds each bundle copy it creates, so saving that copy again keeps
        /// it bundled.
        /// </summary>
        internal HashSet<Texture> BundleCopies = new HashSet<Texture>();
        /// <summary>
        /// Per-instance flag that allows FindAsset one forced rescan of the texture index.
        /// </summary>
        bool _assetsRescanned;
        internal readonly SaveTimings Timings = new SaveTimings();
        /// <summary>
        /// Names already reported as shrunk. The set is locked while it is tested and updated, so
        /// the log line appears at most once per name for the life of the process.
        /// </summary>
        static readonly HashSet<string> ShrunkTextures = new HashSet<string>();
        /// <summary>
        /// Fallback hashes shared across instances, keyed by directory plus "|" plus texture key.
        /// An entry is reused only for the same live texture with an unchanged update count, the
        /// same size limits and a blob file that still checks out.
        /// </summary>
        static readonly Dictionary<string, AssetBlob> AssetBlobCache = new Dictionary<string, AssetBlob>();
        /// <summary>
        /// Index from texture key to a weak reference, so the index never keeps a texture alive;
        /// when several loaded textures share a key, the first one scanned wins.
        /// </summary>
        static readonly Dictionary<string, WeakReference<Texture>> AssetsByKey = new Dictionary<string, WeakReference<Texture>>();
        /// <summary>
        /// Instance IDs of textures created by this code, such as restored copies and GPU copies.
        /// They are left out of the index so that a copy is never resolved as if it were the game's
        /// own asset.
        /// </summary>
        static readonly Dictionary<int, WeakReference<Texture>> SnapshotTextures = new Dictionary<int, WeakReference<Texture>>();
        /// <summary>
        /// Fallback index from a name derived by TextureKeys.TryNameKey to a single key. When two
        /// different keys yield the same name, the entry's texture is cleared, which marks the name
        /// as ambiguous.
        /// </summary>
        static readonly Dictionary<string, NamedAsset> AssetsByName = new Dictionary<string, NamedAsset>();
        /// <summary>
        /// Keys already reported as resolved through the name fallback, so each is logged only
        /// once.
        /// </summary>
        static readonly HashSet<string> RenamedReported = new HashSet<string>();
        /// <summary>
        /// Snapshot of the owned list taken at construction. Textures in it belong to the archive,
        /// so they are stored as full blobs (kind 2) instead of being referenced by key.
        /// </summary>
        readonly HashSet<UnityEngine.Object> _ownedAtStart;
        /// <summary>
        /// Set only when a full index pass finishes; _assetsIndexedAt holds the real time of that
        /// finish for the rescan check.
        /// </summary>
        static bool _assetsIndexed;
        static float _assetsIndexedAt;
        const float AssetRescanSeconds = 10f;
        /// <summary>
        /// Upper bound on bytes reserved for readbacks that have not been copied yet; BeginBatch
        /// also passes it as the capacity of the background writer.
        /// </summary>
        internal const int MaxGpuStagingBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Upper bound on pending readbacks. The same constant also serves as 16 bytes per pixel in
        /// the float readback size calculations in WriteTexturePixels.
        /// </summary>
        const int MaxGpuRequests = 16;
        /// <summary>
        /// Mutable limit for fallback copies. Cache entries record the value they were made with,
        /// so changing it makes those entries miss.
        /// </summary>
        internal static int FallbackTextureLimit = ProductionFallbackTextureLimit;
        /// <summary>
        /// Allowance for new fallback copies per instance, 512 MiB. The first copy is always made,
        /// and a copy that would push the total past this allowance is deferred.
        /// </summary>
        internal static long NewTextureCopyBudget = 512L * 1024L * 1024L;
        /// <summary>
        /// True only between BeginBatch and EndBatch; readbacks are queued asynchronously only
        /// while it is set.
        /// </summary>
        bool _batch;
        /// <summary>
        /// Pending readbacks in submission order; DrainGpuFills always completes them from the
        /// front.
        /// </summary>
        readonly List<GpuFill> _fills = new List<GpuFill>();
        /// <summary>
        /// Background writer, non-null only during a batch; Blob hands payloads to it when it is
        /// present.
        /// </summary>
        BoundedArchiveWriter _writes;
        /// <summary>
        /// Sum of Length over _fills; MakeStagingRoom compares it with MaxGpuStagingBytes.
        /// </summary>
        long _stagingBytes;
        ArchiveBlobPrefetch _prefetch;
        /// <summary>
        /// True only while TryRead runs its delegate, which is the only time OpenBlob keeps
        /// payloads for a retry.
        /// </summary>
        bool _resourceRead;
        /// <summary>
        /// Material payloads kept by hash so a retried read does not fetch them again; they are
        /// released by a successful TryRead or by StopPrefetch.
        /// </summary>
        readonly Dictionary<string, Stream> _retryPayloads = new Dictionary<string, Stream>();
        /// <summary>
        /// Built on the first read of an encoding-1 mesh, from every loaded mesh grouped by name;
        /// it is never rebuilt for the life of the instance.
        /// </summary>
        Dictionary<string, List<SourceLayout>> _legacyLayouts;
        internal int LegacyMeshesRepacked;
        internal int LegacyMeshesUnresolved;
        /// <summary>
        /// Materials of a legacy archive that could not be rebuilt; LoadIncremental skips the
        /// renderers and batches that use them.
        /// </summary>
        internal int LostMaterials;
        /// <summary>
        /// Highest value of _stagingBytes seen since the last BeginBatch.
        /// </summary>
        internal long PeakGpuStagingBytes { get; private set; }
        /// <summary>
        /// Both properties report on the current batch writer; with no batch open, WritesFull is
        /// false and WritesIdle is true.
        /// </summary>
        internal bool WritesFull => _writes != null && _writes.Full;
        internal bool WritesIdle => _writes == null || _writes.Idle;

        /// <summary>
        /// Stores the owned list by reference and copies its current contents into a set; creating
        /// the blobs folder here means later writes never have to check for it.
        /// </summary>
        internal PortalArchive(string directory, List<Object> owned)
        {
            _directory = directory;
            _owned = owned;
            _ownedAtStart = new HashSet<UnityEngine.Object>(owned);
            Directory.CreateDirectory(Path.Combine(directory, "blobs"));
        }

        /// <summary>
        /// Clears the shared texture caches and forces a fresh index on the next lookup. Snapshot
        /// entries are only pruned of dead references, so copies that are still alive stay excluded
        /// from the index.
        /// </summary>
        internal static void ResetCaches()
        {
            AssetsByKey.Clear();
            AssetBlobCache.Clear();
            PruneSnapshotTextures();
            _indexCandidates = null; _indexCursor = 0;
            _assetsIndexed = false;
            _assetsIndexedAt = 0;
        }

        /// <summary>
        /// Registers a texture created outside this class, for example a GPU copy, so that index
        /// passes skip it.
        /// </summary>
        internal static void ExcludeFromAssetIndex(Texture texture)
        {
            SnapshotTextures[texture.GetInstanceID()] = new WeakReference<Texture>(texture);
        }

        /// <summary>
        /// Runs self-checks in an "archive-safety" subfolder and reports each one through
        /// require(passed, description). The finally block destroys every probe texture and object,
        /// clears the index state and restores the active render target even when a check throws.
        /// </summary>
        internal static void VerifySafety(string directory, Action<bool, string> require)
        {
            var owned = new List<Object>();
            var streams = new List<MemoryStream>();
            var archive = new PortalArchive(Path.Combine(directory, "archive-safety"), owned);
            Texture2D before = null, after = null, exact = null, adaptive = null;
            RenderTexture originalTarget = RenderTexture.active;
            try
            {
                // Starts from an empty index so that the "after" texture can only be found by the
                // second full pass.
                AssetsByKey.Clear();
                _indexCandidates = null; _assetsIndexed = false;
                before = new Texture2D(8, 8) { name = "Archive index before " + Guid.NewGuid() };
                IndexAssets();
                after = new Texture2D(8, 8) { name = "Archive index after " + Guid.NewGuid() };
                IndexAssets();
                require(TryIndexedAsset(TextureKey(after), out var discovered) && discovered == after,
                    "texture index rescan discovers a texture created after its first pass");
                // With no partial scan in progress, CancelAssetIndex returns at once, so the
                // completed index must survive it.
                CancelAssetIndex();
                require(_assetsIndexed && TryIndexedAsset(TextureKey(after), out discovered) && discovered == after,
                    "cancelling a load preserves a completed weak texture index");
                // Simulates a scan that stopped after one candidate, so cancelling must drop the
                // array that holds strong references.
                _indexCandidates = new Texture[] { before, after }; _indexCursor = 1; _assetsIndexed = false;
                CancelAssetIndex();
                require(_indexCandidates == null && _indexCursor == 0 && !_assetsIndexed,
                    "cancelling a partial scan releases its strong texture candidate array");
                IndexAssets();

                // Runs once with sRGB and once with linear colour, because the native record must
                // keep the colour space flag and the graphics format.
                foreach (bool linear in new[] { false, true })
                {
                    // 2048 wide equals ProductionFallbackTextureLimit, so the texture is not
                    // scaled and takes the readable native path; 2048 × 8 gives the 16384 pixels
                    // filled below.
                    var high = new Texture2D(ProductionFallbackTextureLimit, 8, TextureFormat.RGBA32, true, linear)
                    {
                        name = "Archive full-detail " + linear
                    };
                    try
                    {
                        // Alternating white and black pixels are detail that any downscaling or
                        // filtering would change, so byte equality proves the copy is exact.
                        var pattern = new Color32[16384];
                        for (int i = 0; i < pattern.Length; i++)
                            pattern[i] = i % 2 == 0 ? Color.white : Color.black;
                        high.SetPixels32(pattern);
                        high.Apply(true);
                        string hash = SaveFallbackHash(archive._directory, high);
                        var fallback = archive.ReadTextureBlob(hash);
                        require(fallback.width == ProductionFallbackTextureLimit &&
                                fallback.height == 8 && fallback.mipmapCount == high.mipmapCount,
                            "portable texture retains full dimensions and mip chain, linear=" + linear);
                        require(fallback.graphicsFormat == high.graphicsFormat,
                            "portable texture retains colour space, linear=" + linear);
                        using (var record = archive.OpenBlob(hash))
                        {
                            // Skips name, width, height, the cube flag, filter, wrap and
                            // anisotropy to reach the format field, where -1 marks the native
                            // record.
                            record.ReadString(); record.ReadInt32(); record.ReadInt32(); record.ReadBoolean();
                            record.ReadInt32(); record.ReadInt32(); record.ReadInt32();
                            require(record.ReadInt32() == -1,
                                "texture uses the lossless native pixel record");
                            // Skips native format, linear flag and mip count; what follows is the
                            // length-prefixed raw payload.
                            record.ReadInt32(); record.ReadBoolean(); record.ReadInt32();
                            var payload = Bytes(record, PortalArchiveStorage.MaxBlobBytes);
                            require(Convert.ToBase64String(payload) ==
                                Convert.ToBase64String(high.GetRawTextureData()),
                                "fine texture detail is byte-identical in the portable record");
                        }
                    }
                    finally
                    {
                        Object.Destroy(high);
                    }
                }

                // Changing a pixel and calling Apply raises the texture's update count, so the
                // second save misses the fallback cache and must produce a different hash.
                string firstHash = SaveFallbackHash(archive._directory, before);
                before.SetPixel(0, 0, Color.magenta);
                before.Apply();
                string secondHash = SaveFallbackHash(archive._directory, before);
                require(firstHash != secondHash,
                    "updating a live texture invalidates its cached fallback pixels");
                string path = BlobPath(Path.Combine(archive._directory, "blobs"), secondHash);
                // Overwrites the blob with four bytes. The next save hits the cache entry, but the
                // file length no longer matches the stamp and full validation fails, so the pixels
                // are copied and written again under the same hash.
                File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
                require(SaveFallbackHash(archive._directory, before) == secondHash &&
                        PortalArchiveStorage.IsValid(path, secondHash),
                    "asset-cache reuse detects and repairs a corrupt fallback blob");

                // A compressed 128-pixel texture written with a 32-pixel limit and no shrinking:
                // both native branches require the longer side to be within the limit, so the
                // texture goes through the readback path, which scales it to 32 by 32.
                adaptive = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                {
                    name = "Archive limited DXT"
                };
                adaptive.Apply();
                adaptive.Compress(false);
                using (var stream = new MemoryStream())
                {
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                        archive.WriteTexturePixels(writer, adaptive, true, 32, false);
                    stream.Position = 0;
                    using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                    {
                        reader.ReadString();
                        require(reader.ReadInt32() == 32 && reader.ReadInt32() == 32,
                            "readable compressed texture obeys the fallback resolution limit");
                    }
                }

                // Apply(false, true) makes the texture unreadable, which forces the readback path.
                // Each compact copy is 1024 × 1024 × 4 = 4 MiB, so ten of them total 40 MiB and
                // staging must drain before it passes 32 MiB.
                exact = new Texture2D(1024, 1024, TextureFormat.RGBA32, false)
                {
                    name = "Archive queued readback"
                };
                exact.Apply(false, true);
                archive.BeginBatch();
                for (int i = 0; i < 10; i++)
                {
                    var blob = new MemoryStream();
                    streams.Add(blob);
                    using (var writer = new BinaryWriter(blob, Encoding.UTF8, true))
                        archive.WriteTexturePixels(writer, exact, true);
                }
                require(archive.PeakGpuStagingBytes <= MaxGpuStagingBytes,
                    "readback staging remains within its byte budget across ten texture requests");
                // Copies the pending fills before the destination streams are disposed. EndBatch
                // drains with copy off, so it must still wait for every submitted request and
                // release its resources without writing into those streams.
                var submitted = archive._fills.ToArray();
                foreach (var stream in streams) stream.Dispose();
                archive.EndBatch();
                foreach (var fill in submitted)
                    require(!fill.Submitted || fill.Request.done,
                        "failure cleanup completes a submitted readback before releasing its texture");
                require(archive._fills.Count == 0 && archive._stagingBytes == 0,
                    "failure cleanup releases every queued staging resource");
                require(RenderTexture.active == originalTarget,
                    "archive readback restores the active render target");
            }
            finally
            {
                // A second EndBatch is harmless: the fills are already empty and _writes is
                // already null.
                archive.EndBatch();
                foreach (var stream in streams) stream.Dispose();
                Object.Destroy(before); Object.Destroy(after); Object.Destroy(exact); Object.Destroy(adaptive);
                foreach (var obj in owned) Object.Destroy(obj);
                AssetsByKey.Clear(); _indexCandidates = null; _assetsIndexed = false;
                RenderTexture.active = originalTarget;
            }
        }

        /// <summary>
        /// Saves a texture through a new instance with an empty owned list, so the texture counts
        /// as a game asset and is written as record kind 3. The call returns the fallback hash; any
        /// other record kind throws, deferral included.
        /// </summary>
        static string SaveFallbackHash(string directory, Texture texture)
        {
            var archive = new PortalArchive(directory, new List<Object>());
            using (var stream = new MemoryStream())
            {
                archive.BeginBatch();
                try
                {
                    using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                        archive.WriteTexture(writer, texture);
                    // Completing the batch drains readbacks and queued writes, so the blob exists
                    // on disk before the caller reads it back.
                    archive.CompleteBatch(stream.ToArray());
                    stream.Position = 0;
                    using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                    {
                        // A kind-3 record is the kind byte, then the key, then the hash.
                        if (reader.ReadByte() != 3) throw new InvalidDataException("Probe expected an asset fallback.");
                        reader.ReadString();
                        return reader.ReadString();
                    }
                }
                finally
                {
                    archive.EndBatch();
                }
            }
        }

        /// <summary>
        /// Serializes one object at most once per instance and returns the hex hash of its payload.
        /// Nested calls, such as a material blob writing its textures, add to Timings themselves,
        /// so the gather time subtracts their share. For example, 30 ms spent here of which 12 ms
        /// was nested work adds 18 ms.
        /// </summary>
        private string Blob(Object key, Action<BinaryWriter> write)
        {
            if (_written.TryGetValue(key, out string hash)) return hash;
            long started = Stopwatch.GetTimestamp();
            double totalMsBefore = Timings.TotalMs;
            var payload = new PortalBlobStream();
            // Set once the payload is handed to the batch writer, which then disposes it;
            // otherwise the finally block disposes it.
            bool ownership = false;
            try
            {
                using (var data = new BinaryWriter(payload, Encoding.UTF8, true)) write(data);
                // Every range reserved for a readback must hold its real bytes before the payload
                // is hashed, otherwise the hash would cover placeholder zeros.
                DrainGpuFills(true);
                Timings.GatherMs += Elapsed(ref started) - (Timings.TotalMs - totalMsBefore);
                if (payload.Length > PortalArchiveStorage.MaxBlobBytes)
                    throw new InvalidDataException("Portal blob exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
                payload.Position = 0;
                hash = PortalArchiveStorage.Hash(payload);
                Timings.HashMs += Elapsed(ref started);
                Timings.Blobs++;
                Timings.Bytes += payload.Length;
                string path = BlobPath(Path.Combine(_directory, "blobs"), hash);
                // Inside a batch the write happens in the background; the write delegate captures
                // path and hash, and NewBlobs mirrors the writer's own count.
                if (_writes != null)
                {
                    ownership = true;
                    _writes.Enqueue(hash, payload, target =>
                        PortalArchiveStorage.WriteVerified(path, hash, target));
                    Timings.NewBlobs = _writes.WrittenCount;
                }
                else if (PortalArchiveStorage.WriteVerified(path, hash, payload))
                {
                    Timings.NewBlobs++;
                }
                Timings.WriteMs += Elapsed(ref started);
                // Recorded only after hashing and writing succeed, so a failed write leaves no
                // cache entry and a later call serializes the object again.
                _written.Add(key, hash);
                return hash;
            }
            finally { if (!ownership) payload.Dispose(); }
        }
        /// <summary>
        /// Closes any open batch first, so fills and writes from an earlier batch never mix with
        /// this one. The worker count is ProcessorCount − 1 capped at the default and never below
        /// 1; on a one-core machine that gives max(1, 0) = 1.
        /// </summary>
        internal void BeginBatch()
        {
            EndBatch();
            _batch = true;
            _writes = new BoundedArchiveWriter(
                MaxGpuStagingBytes, BoundedArchiveWriter.DefaultJobLimit,
                Math.Max(1, Math.Min(BoundedArchiveWriter.DefaultWorkers, Environment.ProcessorCount - 1)));
            PeakGpuStagingBytes = 0;
        }

        /// <summary>
        /// Finishes all readbacks and writes and then stamps the verification data of the fallback
        /// blobs written in the batch. The finally block ends the batch even when a write fails,
        /// and the manifest is returned unchanged.
        /// </summary>
        internal byte[] CompleteBatch(byte[] manifest)
        {
            try
            {
                DrainGpuFills(true);
                CompleteWrites();
                // Stamps are taken only here because the files did not necessarily exist when
                // WriteTexture created the cache entries.
                foreach (var blob in _writtenAssetBlobs) MarkVerified(blob);
                return manifest;
            }
            finally
            {
                _writtenAssetBlobs.Clear();
                EndBatch();
            }
        }

        /// <summary>
        /// Abandons the batch. Pending readbacks are awaited and released but not copied, then the
        /// writer is disposed and its peak figures are recorded. The nested finally blocks clear
        /// _writes and _batch even when disposal throws.
        /// </summary>
        internal void EndBatch()
        {
            try { DrainGpuFills(false); }
            finally
            {
                try
                {
                    if (_writes != null)
                    {
                        long started = Stopwatch.GetTimestamp();
                        try { _writes.Dispose(); }
                        finally
                        {
                            Timings.NewBlobs = _writes.WrittenCount;
                            Timings.PeakWriteBytes = _writes.PeakRetainedCapacity;
                            Timings.PeakWriteJobs = _writes.PeakJobs;
                            Timings.PeakWriteWorkers = _writes.PeakWorkers;
                            Timings.WriteMs += Elapsed(ref started);
                        }
                    }
                }
                finally { _writes = null; _batch = false; }
            }
        }

        internal static string BlobPath(string blobs, string hash)
        {
            return BlobCollection.PathOf(blobs, hash);
        }

        internal static string BlobKey(string hash) => BlobCollection.Key(hash);

        /// <summary>
        /// Waits for all queued writes; the written count and time are recorded even when Drain
        /// throws.
        /// </summary>
        private void CompleteWrites()
        {
            if (_writes == null) return;
            long started = Stopwatch.GetTimestamp();
            try { _writes.Drain(); }
            finally { Timings.NewBlobs = _writes.WrittenCount; Timings.WriteMs += Elapsed(ref started); }
        }

        /// <summary>
        /// Completes pending readbacks in order. Each fill is awaited when submitted and, when copy
        /// is set, copied into its reserved range. The finally block releases the buffer or
        /// temporary target and its staging bytes even when the copy throws; the exception then
        /// ends the loop and leaves later fills queued for EndBatch.
        /// </summary>
        private void DrainGpuFills(bool copy)
        {
            while (_fills.Count > 0)
            {
                var fill = _fills[0];
                if (fill.Submitted && !fill.Request.done) fill.Request.WaitForCompletion();
                try { if (copy) CompleteFill(fill); }
                finally
                {
                    fill.Buffer?.Dispose();
                    if (fill.Temporary != null) RenderTexture.ReleaseTemporary(fill.Temporary);
                    _stagingBytes -= fill.Length;
                    _fills.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Queueing needs an open batch, a region that fits in staging on its own, and a platform
        /// that supports asynchronous readback; otherwise callers read synchronously.
        /// </summary>
        private bool CanQueue(int length)
        {
            return _batch && length <= MaxGpuStagingBytes && SystemInfo.supportsAsyncGPUReadback;
        }

        /// <summary>
        /// Drains every pending fill rather than just enough of them. With eight 4 MiB fills
        /// pending (32 MiB), one more 4 MiB request would exceed the budget, so all eight complete
        /// first.
        /// </summary>
        private void MakeStagingRoom(int length)
        {
            if (_stagingBytes + length > MaxGpuStagingBytes || _fills.Count >= MaxGpuRequests)
                DrainGpuFills(true);
        }

        /// <summary>
        /// Takes ownership of the buffer: it is disposed here unless a readback was queued, in
        /// which case DrainGpuFills disposes it. A length prefix is always written, followed by the
        /// bytes now or by a reserved range.
        /// </summary>
        private void WriteGpuBuffer(BinaryWriter w, GraphicsBuffer buffer)
        {
            bool queued = false;
            try
            {
                // count × stride is checked, so a buffer whose size overflows int throws instead
                // of reserving a wrong length.
                int length = checked(buffer.count * buffer.stride);
                if (length > PortalArchiveStorage.MaxBlobBytes)
                    throw new InvalidDataException("Portal buffer exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
                w.Write(length);
                if (!CanQueue(length))
                {
                    var data = new byte[length];
                    buffer.GetData(data);
                    w.Write(data);
                    return;
                }
                MakeStagingRoom(length);
                var fill = Reserve(w, length);
                fill.Buffer = buffer; queued = true;
                fill.Request = AsyncGPUReadback.Request(buffer);
                fill.Submitted = true;
            }
            finally { if (!queued) buffer?.Dispose(); }
        }

        /// <summary>
        /// Opens a hole of length bytes at the current position for a later readback. Flush is
        /// needed so the base stream position counts buffered writes, and the base stream must be a
        /// MemoryStream. For example, at position 100 with length 4096 the range [100, 4196) is
        /// reserved and writing resumes at 4196.
        /// </summary>
        private GpuFill Reserve(BinaryWriter w, int length)
        {
            w.Flush();
            var stream = (MemoryStream)w.BaseStream;
            if (stream.Position + length > PortalArchiveStorage.MaxBlobBytes)
                throw new InvalidDataException("Portal blob exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
            var fill = new GpuFill { Destination = stream, Offset = checked((int)stream.Position), Length = length };
            // SetLength fills the new range with zeros; CompleteFill overwrites them.
            stream.SetLength(stream.Position + length);
            stream.Position += length;
            _fills.Add(fill);
            _stagingBytes += length;
            PeakGpuStagingBytes = Math.Max(PeakGpuStagingBytes, _stagingBytes);
            return fill;
        }

        /// <summary>
        /// Prefers the finished asynchronous result. When the request was not submitted, failed or
        /// is not done, the bytes are read synchronously from the buffer or the temporary target.
        /// GetBuffer is called at copy time, so the offset refers to the stream's current backing
        /// array even if later writes reallocated it.
        /// </summary>
        private static void CompleteFill(GpuFill fill)
        {
            if (fill.Submitted && fill.Request.done && !fill.Request.hasError)
            {
                var data = fill.Request.GetData<byte>();
                if (data.Length < fill.Length) throw new InvalidDataException("GPU readback returned too little data.");
                NativeArray<byte>.Copy(data, 0, fill.Destination.GetBuffer(), fill.Offset, fill.Length);
                return;
            }
            var bytes = new byte[fill.Length];
            if (fill.Buffer != null) fill.Buffer.GetData(bytes);
            else
            {
                var previous = RenderTexture.active;
                // The float copy is created linear, matching the RGBAFloat format chosen for the
                // readback.
                var copy = new Texture2D(fill.Temporary.width, fill.Temporary.height, fill.Format, false,
                    fill.Format == TextureFormat.RGBAFloat);
                try
                {
                    RenderTexture.active = fill.Temporary;
                    copy.ReadPixels(new Rect(0, 0, fill.Temporary.width, fill.Temporary.height), 0, 0);
                    copy.Apply();
                    bytes = copy.GetRawTextureData();
                }
                finally { RenderTexture.active = previous; Object.Destroy(copy); }
            }
            Buffer.BlockCopy(bytes, 0, fill.Destination.GetBuffer(), fill.Offset, fill.Length);
        }

        /// <summary>
        /// Returns milliseconds since started and moves started to now, so consecutive calls time
        /// consecutive phases. For example, 25,000 ticks at a frequency of 10,000,000 give 2.5 ms.
        /// </summary>
        private static double Elapsed(ref long started)
        {
            long now = Stopwatch.GetTimestamp();
            double value = (now - started) * 1000.0 / Stopwatch.Frequency;
            started = now;
            return value;
        }

        /// <summary>
        /// Rejects malformed hashes before a path is built. Inside TryRead with retainForRetry set,
        /// a payload kept from an earlier attempt is reused. Otherwise the blob comes from the
        /// prefetcher, or from disk when none is running; when the prefetcher's TryTake does not
        /// supply it, PendingPortalBlobException is thrown, which TryRead turns into a retry.
        /// </summary>
        private BinaryReader OpenBlob(string hash, bool retainForRetry = false)
        {
            if (!IsBlobHash(hash)) throw new InvalidDataException("Invalid portal blob identifier.");
            bool retain = _resourceRead && retainForRetry;
            Stream stream;
            if (!retain || !_retryPayloads.TryGetValue(hash, out stream))
            {
                if (_prefetch != null)
                {
                    if (!_prefetch.TryTake(hash, out stream))
                        throw new PendingPortalBlobException();
                }
                else stream = ReadVerifiedBlob(
                    BlobPath(Path.Combine(_directory, "blobs"), hash), hash);
            }
            // The kept stream is rewound and the reader leaves it open, so disposing the reader
            // does not close a payload that a retry will need.
            if (retain)
            {
                _retryPayloads[hash] = stream;
                stream.Position = 0;
                return new BinaryReader(stream, Encoding.UTF8, true);
            }
            // Without retention the reader owns the stream and closes it when it is disposed.
            return new BinaryReader(stream);
        }

        private static MemoryStream ReadVerifiedBlob(string path, string hash)
        {
            return PortalArchiveStorage.ReadVerified(path, hash);
        }

        /// <summary>
        /// Replaces any running prefetcher with one that reads and validates blobs from this
        /// archive's folder.
        /// </summary>
        internal void StartPrefetch(byte[] manifest)
        {
            StopPrefetch();
            _prefetch = new ArchiveBlobPrefetch(manifest, hash => ReadVerifiedBlob(
                BlobPath(Path.Combine(_directory, "blobs"), hash), hash), 0);
        }

        /// <summary>
        /// Stops prefetching and also drops the payloads kept for retries, which belonged to the
        /// prefetcher's session.
        /// </summary>
        internal void StopPrefetch()
        {
            _prefetch?.Dispose();
            _prefetch = null;
            ReleaseRetryPayloads();
        }

        private void ReleaseRetryPayloads()
        {
            if (_retryPayloads.Count == 0) return;
            foreach (var payload in _retryPayloads.Values) payload.Dispose();
            _retryPayloads.Clear();
        }

        internal bool PrefetchIdle => _prefetch == null || _prefetch.Idle;

        /// <summary>
        /// Runs a read that may need blobs the prefetcher has not delivered yet. When one is
        /// missing, the reader is rewound to where it started, and every object created since then
        /// is destroyed unless _read caches it, so a later call can run the same read again.
        /// Returns false in that case.
        /// </summary>
        internal bool TryRead<T>(BinaryReader reader, Func<BinaryReader, T> read, out T result)
        {
            long start = reader.BaseStream.Position;
            int ownedStart = _owned.Count;
            bool retryNeeded = false;
            _resourceRead = true;
            try { result = read(reader); return true; }
            catch (PendingPortalBlobException)
            {
                retryNeeded = true;
                reader.BaseStream.Position = start;
                // Objects in _read are complete and are reused by the next attempt, so they stay
                // owned.
                var retainedResources = new HashSet<Object>(_read.Values);
                for (int i = _owned.Count - 1; i >= ownedStart; i--)
                {
                    if (!retainedResources.Contains(_owned[i]))
                    {
                        Object.Destroy(_owned[i]);
                        _owned.RemoveAt(i);
                    }
                }
                result = default(T);
                return false;
            }
            finally
            {
                _resourceRead = false;
                // Kept payloads are released only when the read finished or failed for another
                // reason; a pending read keeps them for its retry.
                if (!retryNeeded) ReleaseRetryPayloads();
            }
        }

        sealed class PendingPortalBlobException : Exception { }
        /// <summary>
        /// Accepts exactly 64 lowercase hexadecimal characters, so a hash read from a file cannot
        /// contain separators or other path characters.
        /// </summary>
        static bool IsBlobHash(string hash)
        {
            if (hash == null || hash.Length != 64) return false;
            foreach (char value in hash)
            {
                if ((value < '0' || value > '9') &&
                    (value < 'a' || value > 'f')) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads a length and throws unless it lies in 0..maximum; with maximum 256, both -1 and
        /// 257 throw.
        /// </summary>
        internal static int Count(BinaryReader reader, int maximum)
        {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum) throw new InvalidDataException("Invalid portal array length: " + count);
            return count;
        }

        /// <summary>
        /// A length-prefixed byte array; a stream that ends early throws instead of returning a
        /// short array.
        /// </summary>
        internal static byte[] Bytes(BinaryReader reader, int maximum)
        {
            int count = Count(reader, maximum);
            var data = reader.ReadBytes(count);
            if (data.Length != count) throw new EndOfStreamException();
            return data;
        }

        /// <summary>
        /// Vector3 values convert to Vector4 with w = 0, so positions, normals and bounds are
        /// written as four floats each, and reading converts back by dropping w.
        /// </summary>
        internal static void Vector(BinaryWriter w, Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        internal static Vector4 Vector(BinaryReader r) { return new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        internal static void Bounds(BinaryWriter w, Bounds b) { Vector(w, b.center); Vector(w, b.size); }
        internal static Bounds Bounds(BinaryReader r) { return new Bounds(Vector(r), Vector(r)); }
        /// <summary>
        /// Writes 16 floats in the order of the single-index indexer, which Matrix(BinaryReader)
        /// reads back the same way.
        /// </summary>
        internal static void Matrix(BinaryWriter w, Matrix4x4 matrix) { for (int i = 0; i < 16; i++) w.Write(matrix[i]); }
        internal static Matrix4x4 Matrix(BinaryReader r)
        {
            var matrix = new Matrix4x4();
            for (int i = 0; i < 16; i++) matrix[i] = r.ReadSingle();
            return matrix;
        }

        /// <summary>
        /// Decides before writing whether a mesh can be saved and gives a reason when it cannot.
        /// The 32,000,000 vertex cap matches the limit ReadMesh passes to Count, and bounds must be
        /// finite and within ±10,000,000 on each axis.
        /// </summary>
        internal static bool CanArchiveMesh(Mesh mesh, out string reason)
        {
            reason = null;
            if (!PortalSnapshot.HasGeometry(mesh)) { reason = "no indexed geometry"; return false; }
            if (mesh.vertexCount > 32000000) { reason = "mesh exceeds archive vertex limit"; return false; }
            var bounds = mesh.bounds;
            var min = bounds.min; var max = bounds.max;
            if (!Finite(min.x) || !Finite(min.y) || !Finite(min.z) || !Finite(max.x) || !Finite(max.y) || !Finite(max.z) ||
                Mathf.Abs(min.x) > 10000000 || Mathf.Abs(min.y) > 10000000 || Mathf.Abs(min.z) > 10000000 ||
                Mathf.Abs(max.x) > 10000000 || Mathf.Abs(max.y) > 10000000 || Mathf.Abs(max.z) > 10000000)
            { reason = "invalid bounds"; return false; }
            try
            {
                // Valid GPU buffers are enough even for a mesh that is not CPU-readable, because
                // the native encoding reads them back from the GPU.
                if (HasRawBuffers(mesh)) return true;
                if (!mesh.isReadable) { reason = "GPU buffers unavailable and mesh is not CPU-readable"; return false; }
                if (mesh.vertices.Length != mesh.vertexCount) { reason = "incomplete vertex data"; return false; }
                // The portable encoding writes the indices of each submesh, so an empty one is
                // refused here.
                for (int i = 0; i < mesh.subMeshCount; i++)
                    if (mesh.GetIndices(i).Length == 0) { reason = "empty submesh indices"; return false; }
                return true;
            }
            catch (Exception error) { reason = error.Message; return false; }
        }

        /// <summary>
        /// True only when every vertex buffer and the index buffer exist and have a positive count
        /// and stride; every handle is disposed, and any exception counts as false.
        /// </summary>
        static bool HasRawBuffers(Mesh mesh)
        {
            try
            {
                for (int i = 0; i < mesh.vertexBufferCount; i++)
                    using (var buffer = mesh.GetVertexBuffer(i))
                        if (buffer == null || buffer.count <= 0 || buffer.stride <= 0) return false;
                using (var indices = mesh.GetIndexBuffer())
                    return indices != null && indices.count > 0 && indices.stride > 0;
            }
            catch { return false; }
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Writes only the mesh's blob hash to the outer writer. The blob starts with encoding 2
        /// (raw GPU buffers with explicit attribute offsets and strides) or 0 (portable arrays);
        /// encoding 1 exists only on the read side.
        /// </summary>
        internal void WriteMesh(BinaryWriter writer, Mesh mesh)
        {
            if (!CanArchiveMesh(mesh, out string refusal))
                throw new InvalidDataException("Mesh '" + mesh?.name + "' cannot be archived: " + refusal);
            writer.Write(Blob(mesh, w =>
                {
            bool native = HasRawBuffers(mesh);
            w.Write((byte)(native ? 2 : 0));
            w.Write(mesh.name);
            w.Write(mesh.vertexCount);
            Bounds(w, mesh.bounds);
            if (!native) { WritePortableMesh(w, mesh); return; }

            // Each attribute's offset is stored so that ReadMesh can move the bytes when Unity
            // picks a different layout for the same attribute list.
            var attributes = mesh.GetVertexAttributes();
            w.Write(attributes.Length);
            foreach (var attribute in attributes)
            {
                w.Write((int)attribute.attribute); w.Write((int)attribute.format);
                w.Write(attribute.dimension); w.Write(attribute.stream);
                w.Write(mesh.GetVertexAttributeOffset(attribute.attribute));
            }
            w.Write(mesh.vertexBufferCount);
            for (int i = 0; i < mesh.vertexBufferCount; i++)
            {
                // Stride comes before the buffer data; WriteGpuBuffer takes ownership of the
                // handle returned by GetVertexBuffer.
                w.Write(mesh.GetVertexBufferStride(i)); WriteGpuBuffer(w, mesh.GetVertexBuffer(i));
            }
            w.Write((int)mesh.indexFormat); WriteGpuBuffer(w, mesh.GetIndexBuffer());
            w.Write(mesh.subMeshCount);
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                SubMeshDescriptor sub = mesh.GetSubMesh(i);
                w.Write(sub.indexStart); w.Write(sub.indexCount); w.Write(sub.baseVertex);
                w.Write(sub.firstVertex); w.Write(sub.vertexCount); w.Write((int)sub.topology);
                Bounds(w, sub.bounds);
            }
                }));
        }

        /// <summary>
        /// Writes length-prefixed arrays. Empty normals, tangents, colours or UV channels are
        /// written with length 0 and read back as absent. All eight UV channels are stored as
        /// Vector4 so that any dimension survives.
        /// </summary>
        private static void WritePortableMesh(BinaryWriter w, Mesh mesh)
        {
            WriteVectors(w, mesh.vertices);
            WriteVectors(w, mesh.normals);
            WriteVectors(w, mesh.tangents);
            var colors = mesh.colors32;
            w.Write(colors.Length);
            foreach (var color in colors) { w.Write(color.r); w.Write(color.g); w.Write(color.b); w.Write(color.a); }
            for (int channel = 0; channel < 8; channel++)
            {
                var uvs = new List<Vector4>(); mesh.GetUVs(channel, uvs);
                w.Write(uvs.Count); foreach (var uv in uvs) Vector(w, uv);
            }
            w.Write(mesh.subMeshCount);
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                w.Write((int)mesh.GetTopology(i));
                var indices = mesh.GetIndices(i);
                w.Write(indices.Length);
                foreach (int index in indices) w.Write(index);
            }
        }

        private static void WriteVectors(BinaryWriter w, Vector3[] values)
        {
            w.Write(values.Length); foreach (var v in values) Vector(w, v);
        }

        private static void WriteVectors(BinaryWriter w, Vector4[] values)
        {
            w.Write(values.Length); foreach (var v in values) Vector(w, v);
        }

        /// <summary>
        /// Rebuilds a mesh from its blob hash, returning the cached mesh when the hash was read
        /// before. The mesh is added to the owned list before parsing, so a failure part way leaves
        /// it for the owner to destroy.
        /// </summary>
        internal Mesh ReadMesh(BinaryReader reader)
        {
            string hash = reader.ReadString();
            if (_read.TryGetValue("mesh:" + hash, out var cached)) return (Mesh)cached;
            using (var r = OpenBlob(hash))
            {
            byte encoding = r.ReadByte();
            // Encodings 0 (portable), 1 (raw buffers without stored offsets) and 2 (raw buffers
            // with offsets and strides) are accepted.
            if (encoding > 2) throw new InvalidDataException("Unsupported portal mesh encoding.");
            var mesh = new Mesh { name = r.ReadString(), hideFlags = HideFlags.HideAndDontSave };
            _owned.Add(mesh);
            int vertices = Count(r, 32000000);
            var bounds = Bounds(r);
            if (encoding == 0)
            {
                ReadPortableMesh(r, mesh, vertices);
                mesh.bounds = bounds;
                _read.Add("mesh:" + hash, mesh);
                return mesh;
            }
            // Up to 32 attributes; each must be a known attribute index 0–13 on stream 0–3 and
            // appear once, and AttributeBytes rejects bad formats and dimensions.
            var attributes = new VertexAttributeDescriptor[Count(r, 32)];
            var offsets = new int[attributes.Length];
            var seenAttributes = new HashSet<VertexAttribute>();
            for (int i = 0; i < attributes.Length; i++)
            {
                attributes[i] = new VertexAttributeDescriptor(
                    (VertexAttribute)r.ReadInt32(), (VertexAttributeFormat)r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                if (encoding == 2) offsets[i] = Count(r, 1024);
                AttributeBytes(attributes[i]);
                if ((int)attributes[i].attribute < 0 || (int)attributes[i].attribute >= 14 ||
                    attributes[i].stream < 0 || attributes[i].stream >= 4 ||
                    !seenAttributes.Add(attributes[i].attribute))
                    throw new InvalidDataException("Invalid portal vertex attribute declaration.");
            }
            // Encoding 1 stores no offsets. They come from a loaded mesh with the same name,
            // vertex count, bounds and attributes; failing that, the offsets Unity now assigns are
            // used and the mesh is counted as unresolved.
            var source = encoding == 1 ? LegacyLayout(mesh.name, vertices, bounds, attributes) : null;
            if (encoding == 1 && source == null) LegacyMeshesUnresolved++;
            // Unity derives the destination layout from the attributes; each stream's destination
            // offsets and strides are read back from the mesh below.
            mesh.SetVertexBufferParams(vertices, attributes);
            if (encoding == 1)
                for (int i = 0; i < attributes.Length; i++)
                    offsets[i] = source != null ? source.Offsets[i]
                        : mesh.GetVertexAttributeOffset(attributes[i].attribute);
            int streams = Count(r, 4);
            // The blob must have one buffer for each stream Unity created, or the repacking below
            // would address the wrong stream.
            if (streams != mesh.vertexBufferCount) throw new InvalidDataException("Vertex stream layout changed.");
            if (source != null && source.Strides.Length != streams)
                throw new InvalidDataException("Legacy vertex stream count changed.");
            bool changed = false;
            for (int stream = 0; stream < streams; stream++)
            {
                // The source stride is stored for encoding 2, taken from the matched asset for
                // encoding 1, or assumed to be Unity's own stride.
                int stride = encoding == 2 ? Count(r, 1024)
                    : source != null ? source.Strides[stream] : mesh.GetVertexBufferStride(stream);
                var packed = Bytes(r, PortalArchiveStorage.MaxBlobBytes);
                var fields = new List<VertexBufferLayout.Field>();
                for (int i = 0; i < attributes.Length; i++)
                    if (attributes[i].stream == stream)
                        fields.Add(new VertexBufferLayout.Field(offsets[i],
                            mesh.GetVertexAttributeOffset(attributes[i].attribute), AttributeBytes(attributes[i])));
                // Copies each attribute of this stream from its source offset and stride to
                // Unity's destination offset and stride. The mesh counts as repacked only when
                // Repack returns a different array instance than the one it was given.
                var repacked = VertexBufferLayout.Repack(packed, vertices, stride,
                    mesh.GetVertexBufferStride(stream), fields.ToArray());
                changed |= packed != repacked;
                mesh.SetVertexBufferData(repacked, 0, 0, repacked.Length, stream, MeshUpdateFlags.DontRecalculateBounds);
            }
            if (encoding == 1 && changed) LegacyMeshesRepacked++;
            var indexFormat = (IndexFormat)r.ReadInt32();
            if (indexFormat != IndexFormat.UInt16 && indexFormat != IndexFormat.UInt32)
                throw new InvalidDataException("Invalid index format.");
            // Example: 600 bytes in UInt16 format give 300 indices; a length that is not a
            // multiple of the index size throws.
            var indices = Bytes(r, PortalArchiveStorage.MaxBlobBytes); int size = indexFormat == IndexFormat.UInt16 ? 2 : 4;
            if (indices.Length % size != 0) throw new InvalidDataException("Invalid index size.");
            mesh.SetIndexBufferParams(indices.Length / size, indexFormat);
            mesh.SetIndexBufferData(indices, 0, 0, indices.Length);
            mesh.subMeshCount = Count(r, 256);
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                var sub = new SubMeshDescriptor
                {
                    indexStart = r.ReadInt32(), indexCount = r.ReadInt32(), baseVertex = r.ReadInt32(),
                    firstVertex = r.ReadInt32(), vertexCount = r.ReadInt32(), topology = (MeshTopology)r.ReadInt32(), bounds = Bounds(r)
                };
                mesh.SetSubMesh(i, sub, MeshUpdateFlags.DontRecalculateBounds);
            }
            // Submeshes were set with DontRecalculateBounds, so the stored bounds are assigned
            // last.
            mesh.bounds = bounds;
            _read.Add("mesh:" + hash, mesh);
            return mesh;
            }
        }

        /// <summary>
        /// Every count is limited to the declared vertex count, and colours must be either absent
        /// or exactly one per vertex. The index format is set before indices are assigned, so a
        /// mesh of 70,000 vertices (more than 65,535) gets UInt32 indices.
        /// </summary>
        private static void ReadPortableMesh(BinaryReader r, Mesh mesh, int vertexCount)
        {
            var vertices = ReadVector3s(r, vertexCount);
            if (vertices.Length != vertexCount)
                throw new InvalidDataException("Portable mesh vertex count changed.");
            mesh.indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.vertices = vertices;
            var normals = ReadVector3s(r, vertexCount);
            if (normals.Length != 0) mesh.normals = normals;
            var tangents = ReadVector4s(r, vertexCount);
            if (tangents.Length != 0) mesh.tangents = tangents;
            int colorCount = Count(r, vertexCount);
            if (colorCount != 0)
            {
                if (colorCount != vertexCount)
                    throw new InvalidDataException("Invalid portable mesh colors.");
                var colors = new Color32[colorCount];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                mesh.colors32 = colors;
            }
            for (int channel = 0; channel < 8; channel++)
            {
                var uvs = ReadVector4s(r, vertexCount);
                if (uvs.Length != 0) mesh.SetUVs(channel, new List<Vector4>(uvs));
            }
            int submeshes = Count(r, 256);
            mesh.subMeshCount = submeshes;
            for (int i = 0; i < submeshes; i++)
            {
                var topology = (MeshTopology)r.ReadInt32();
                // Limits the index count so the ints read cannot exceed the blob size limit.
                int indexCount = Count(r, PortalArchiveStorage.MaxBlobBytes / 4);
                var indices = new int[indexCount];
                for (int j = 0; j < indexCount; j++) indices[j] = r.ReadInt32();
                // Bounds are not recalculated here, because ReadMesh assigns the stored bounds
                // afterwards.
                mesh.SetIndices(indices, topology, i, false);
            }
        }

        private static Vector3[] ReadVector3s(BinaryReader r, int maximum)
        {
            int count = Count(r, maximum); var values = new Vector3[count];
            for (int i = 0; i < count; i++) values[i] = Vector(r);
            return values;
        }

        private static Vector4[] ReadVector4s(BinaryReader r, int maximum)
        {
            int count = Count(r, maximum); var values = new Vector4[count];
            for (int i = 0; i < count; i++) values[i] = Vector(r); return values;
        }

        /// <summary>
        /// Identifies a texture by type, name, width, height, dimension and graphics format joined
        /// with "|"; a 512 × 256 Texture2D named bark gives "Texture2D|bark|512|256|Tex2D|"
        /// followed by its format name.
        /// </summary>
        static string TextureKey(Texture texture)
        {
            return texture.GetType().Name + "|" + texture.name + "|" + texture.width + "|" +
                texture.height + "|" + texture.dimension + "|" + texture.graphicsFormat;
        }

        /// <summary>
        /// Writes a record kind byte and then data. Kind 0 is null. Kind 1 is a non-2D asset by key
        /// only. Kind 2 is the hash of a full blob for owned or render textures. Kinds 3 and 5 are
        /// an asset or a bundled texture by key plus a fallback hash. Kinds 4 and 6 are the same
        /// without a copy because the budget ran out.
        /// </summary>
        internal void WriteTexture(BinaryWriter w, Texture texture)
        {
            if (texture == null) { w.Write((byte)0); return; }
            bool bundled = BundleCopies.Contains(texture);
            // A bundled texture always takes the key path. Otherwise the key path applies only to
            // textures that were not owned at construction and are not RenderTextures.
            if (bundled || !_ownedAtStart.Contains(texture) && !(texture is RenderTexture))
            {
                string key = TextureKey(texture);
                byte normal = bundled ? (byte)5 : (byte)3;
                byte deferred = bundled ? (byte)6 : (byte)4;
                // Non-2D assets get no fallback, so reading them requires the game texture to be
                // loaded.
                if (texture.dimension != TextureDimension.Tex2D)
                { w.Write((byte)1); w.Write(key); return; }
                if (_written.TryGetValue(texture, out var existing))
                { w.Write(normal); w.Write(key); w.Write(existing); return; }
                if (_deferred.Contains(texture)) { w.Write(deferred); w.Write(key); return; }
                string cacheKey = _directory + "|" + key;
                string hash;
                // Reuses a cached fallback hash only for the same live texture with the same
                // update count and limits, and only when the file stamp still matches or a full
                // validation passes.
                if (AssetBlobCache.TryGetValue(cacheKey, out var cached) &&
                    cached.Texture.TryGetTarget(out var cachedTexture) && cachedTexture == texture &&
                    cached.UpdateCount == texture.updateCount && cached.Limit == FallbackTextureLimit &&
                    cached.BlobLimit == PortalArchiveStorage.MaxBlobBytes &&
                    (StillVerified(cached) || Verify(cached)))
                    hash = cached.Hash;
                else
                {
                    long bytes = CopyBytes(texture);
                    // The first copy is always allowed. After that, for example 500 MiB used plus
                    // a 16 MiB estimate exceeds the 512 MiB budget, so the texture is deferred.
                    if (_newCopyBytes > 0 && _newCopyBytes + bytes > NewTextureCopyBudget)
                    { _deferred.Add(texture); w.Write(deferred); w.Write(key); return; }
                    _newCopyBytes += bytes;
                    hash = Blob(texture, data => WriteTexturePixels(data, texture,
                        true, FallbackTextureLimit, true));
                    var blob = new AssetBlob
                    {
                        Texture = new WeakReference<Texture>(texture), UpdateCount = texture.updateCount,
                        Limit = FallbackTextureLimit, BlobLimit = PortalArchiveStorage.MaxBlobBytes, Hash = hash
                    };
                    AssetBlobCache[cacheKey] = blob;
                    // Inside a batch the file may still be queued, so its stamp is taken in
                    // CompleteBatch instead.
                    if (_batch) _writtenAssetBlobs.Add(blob);
                    else MarkVerified(blob);
                }
                _written[texture] = hash;
                w.Write(normal); w.Write(key); w.Write(hash); return;
            }
            // Owned and render textures are stored in full. Only backdrops named "Frozen portal
            // backdrop…" use compact 8-bit readbacks; the others read back as float unless the
            // readable native path applies.
            w.Write((byte)2);
            w.Write(Blob(texture, data => WriteTexturePixels(data, texture,
                texture.name.StartsWith("Frozen portal backdrop", StringComparison.Ordinal))));
        }

        /// <summary>
        /// Estimates a fallback copy at 4 bytes per pixel, scaled down to the limit when needed.
        /// For example, 4096 × 2048 with a limit of 2048 gives scale 0.5 and 2048 × 1024 × 4 = 8
        /// MiB.
        /// </summary>
        static long CopyBytes(Texture texture)
        {
            int longer = Mathf.Max(texture.width, texture.height);
            int limit = FallbackTextureLimit;
            if (texture is Texture2D tex2d && tex2d.isReadable &&
                (limit <= 0 || longer <= limit))
                return (long)texture.width * texture.height * 4;
            float scale = limit > 0 && longer > limit ? (float)limit / longer : 1f;
            return (long)Mathf.Max(1, Mathf.RoundToInt(texture.width * scale)) *
                   Mathf.Max(1, Mathf.RoundToInt(texture.height * scale)) * 4;
        }

        /// <summary>
        /// Writes one texture record from the cheapest exact path available: raw bytes of a
        /// readable 2D texture (format -1), raw bytes of a readable DXT5 texture, or a GPU readback
        /// into RGBA32 or RGBAFloat, scaled to limit when needed. ReadTextureBlob tells these apart
        /// by the format field.
        /// </summary>
        private void WriteTexturePixels(BinaryWriter w, Texture texture, bool compact,
            int limit = 0, bool shrinkToFit = false)
        {
            bool cube = texture.dimension == TextureDimension.Cube;
            if (!cube && texture.dimension != TextureDimension.Tex2D)
                throw new InvalidDataException("Unsupported mutable texture dimension: " + texture.dimension);
            int width = texture.width, height = texture.height;
            if (!cube && texture is Texture2D readable && readable.isReadable &&
                (limit <= 0 || Mathf.Max(width, height) <= limit))
            {
                byte[] data = readable.GetRawTextureData();
                // 4096 bytes of room are left for the header fields within the blob limit.
                if (data.Length <= PortalArchiveStorage.MaxBlobBytes - 4096)
                {
                    w.Write(texture.name); w.Write(width); w.Write(height); w.Write(false);
                    w.Write((int)texture.filterMode); w.Write((int)texture.wrapMode);
                    w.Write(texture.anisoLevel); w.Write(-1);
                    w.Write((int)readable.format);
                    w.Write(!GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat));
                    w.Write(readable.mipmapCount);
                    w.Write(data.Length); w.Write(data);
                    return;
                }
                // Raw data too large for a blob is an error unless shrinkToFit is set, in which
                // case the readback path below writes a smaller copy.
                if (!shrinkToFit)
                    throw new InvalidDataException("Portal texture exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
            }
            // The DXT5 record has no linear flag and stores the compressed mip chain exactly as it
            // is.
            if (!cube && texture is Texture2D compressed && compressed.isReadable &&
                compressed.format == TextureFormat.DXT5 &&
                (limit <= 0 || Mathf.Max(width, height) <= limit))
            {
                w.Write(texture.name); w.Write(width); w.Write(height); w.Write(false);
                w.Write((int)texture.filterMode); w.Write((int)texture.wrapMode);
                w.Write(texture.anisoLevel); w.Write((int)TextureFormat.DXT5);
                w.Write(compressed.mipmapCount);
                var native = compressed.GetRawTextureData();
                w.Write(native.Length); w.Write(native);
                return;
            }
            // Halves the longer side until the estimated copy, at 4 bytes per pixel when compact
            // and 16 otherwise, fits 64 KiB under the blob limit; each halving divides the
            // estimate by four. The result is adopted only when it is smaller than both the
            // original and the existing limit.
            if (shrinkToFit && !cube && !(texture is RenderTexture))
            {
                int longer = limit > 0 ? Mathf.Min(limit, Mathf.Max(width, height)) : Mathf.Max(width, height);
                long pixelBytes = compact ? 4L : MaxGpuRequests;
                long target = PortalArchiveStorage.MaxBlobBytes - 64 * 1024;
                while (longer > 1 &&
                       (long)Mathf.Max(1, (int)((long)width * longer / Mathf.Max(width, height))) *
                       Mathf.Max(1, (int)((long)height * longer / Mathf.Max(width, height))) *
                       pixelBytes > target) longer /= 2;
                if (longer < Mathf.Max(width, height) && (limit <= 0 || longer < limit))
                {
                    limit = longer;
                    lock (ShrunkTextures)
                    {
                        if (ShrunkTextures.Add(texture.name))
                            PortalPreviewPlugin.Log.LogInfo("[portal preview] Texture " + texture.name +
                                " (" + width + "x" + height + ") is saved at " +
                                "most " + longer + " px on its longer side: its full copy would exceed " +
                                PortalArchiveStorage.MaxBlobDescription + ". " +
                                "Views use the game's own texture whenever it is loaded; the copy is a fallback.");
                    }
                }
            }
            // Scales both sides by the same factor, rounded and at least 1; 4096 × 1024 with limit
            // 2048 becomes 2048 × 512.
            if (limit > 0 && !cube && !(texture is RenderTexture) && Mathf.Max(width, height) > limit)
            {
                float scale = (float)limit / Mathf.Max(width, height);
                width = Mathf.Max(1, Mathf.RoundToInt(width * scale));
                height = Mathf.Max(1, Mathf.RoundToInt(height * scale));
            }
            w.Write(texture.name);
            w.Write(width); w.Write(height); w.Write(cube);
            w.Write((int)texture.filterMode); w.Write((int)texture.wrapMode); w.Write(texture.anisoLevel);
            var format = compact ? TextureFormat.RGBA32 : TextureFormat.RGBAFloat;
            // Rejects the copy when the readback bytes would pass the blob limit, counting 16
            // bytes per float pixel and six faces for a cube.
            if ((long)width * height * (compact ? 4L : 16L) * (cube ? 6 : 1) >
                PortalArchiveStorage.MaxBlobBytes)
                throw new InvalidDataException("Portal texture exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
            // A 2D readback is written in the native record layout (marker -1, format, linear
            // flag, one mip level). A cube writes the format directly and is read by the
            // RGBA32/RGBAFloat branch.
            if (!cube)
            {
                w.Write(-1); w.Write((int)format);
                w.Write(!compact || !GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat)); w.Write(1);
            }
            else w.Write((int)format);
            var previous = RenderTexture.active;
            RenderTexture temporary = null;
            Texture2D copy = null;
            try
            {
                // RenderTextures are read in place, a cube face at a time. Any other texture is
                // blitted into a temporary target of the output size, which also does the scaling.
                for (int face = 0; face < (cube ? 6 : 1); face++)
                {
                    if (texture is RenderTexture rt)
                    {
                        if (cube) Graphics.SetRenderTarget(rt, 0, (CubemapFace)face);
                        else RenderTexture.active = rt;
                    }
                    else
                    {
                        if (cube) throw new InvalidDataException("An unreadable mutable cubemap cannot be archived.");
                        // 4 bytes per pixel for RGBA32 and 16 for RGBAFloat; checked, so an
                        // overflowing size throws.
                        int length = checked(width * height * (compact ? 4 : MaxGpuRequests));
                        bool queue = CanQueue(length);
                        if (queue) MakeStagingRoom(length);
                        temporary = RenderTexture.GetTemporary(width, height, 0,
                            compact ? RenderTextureFormat.ARGB32 : RenderTextureFormat.ARGBFloat,
                            compact && GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat)
                                ? RenderTextureReadWrite.sRGB
                                : RenderTextureReadWrite.Linear);
                        Graphics.Blit(texture, temporary);
                        RenderTexture.active = temporary;
                        // The temporary target moves to the fill, and clearing the local keeps the
                        // finally block from releasing it; continue skips the synchronous read for
                        // this face.
                        if (queue)
                        {
                            w.Write(length);
                            var fill = Reserve(w, length);
                            fill.Temporary = temporary; fill.Format = format; temporary = null;
                            fill.Request = AsyncGPUReadback.Request(fill.Temporary, 0, format);
                            fill.Submitted = true;
                            continue;
                        }
                    }
                    // Synchronous path: copies pixels from the active render target into one
                    // reusable CPU texture.
                    if (copy == null)
                        copy = new Texture2D(width, height, format, false, !compact);
                    copy.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                    copy.Apply(); var data = copy.GetRawTextureData(); w.Write(data.Length); w.Write(data);
                    if (temporary != null) { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); temporary = null; }
                }
            }
            finally
            {
                // Restores the caller's render target and releases whatever this call still owns,
                // even after a failure.
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
                Object.Destroy(copy);
            }
        }

        /// <summary>
        /// Resolves a texture record by kind. Loaded game textures are preferred over stored
        /// copies, and every resolved texture is cached under its key. Deferred and bundled records
        /// that resolve to nothing return null without caching, so a later read looks again.
        /// </summary>
        internal Texture ReadTexture(BinaryReader r)
        {
            byte kind = r.ReadByte();
            if (kind == 0) return null;
            string key = r.ReadString();
            string hash = kind == 3 || kind == 5 ? r.ReadString() : null;
            if (kind == 4 || kind == 6) _readDeferredTextures.Add(key);
            if (_read.TryGetValue((kind >= 5 ? "bundle texture:" : "texture:") + key, out var cached))
                return (Texture)cached;
            // Bundled records resolve to a GPU copy of the loaded game texture, which is owned and
            // kept out of the index; the prefetched fallback is then discarded. Kind 5 falls back
            // to its stored blob, while kind 6 has none.
            if (kind == 5 || kind == 6)
            {
                var byKey = ProbeForcePortableTextures ? null : FindAsset(key) as Texture2D;
                Texture copy = byKey != null ? PortalSnapshot.GpuCopy(byKey) : null;
                if (copy != null)
                {
                    _owned.Add(copy); ExcludeFromAssetIndex(copy);
                    if (kind == 5) _prefetch?.Discard(hash);
                }
                else copy = kind == 5 ? ReadTextureBlob(hash) : null;
                if (copy != null)
                {
                    BundleCopies.Add(copy);
                    _read.Add("bundle texture:" + key, copy);
                }
                return copy;
            }
            if (kind == 4)
            {
                var deferred = ProbeForcePortableTextures ? null : FindAsset(key);
                if (deferred != null) _read.Add("texture:" + key, deferred);
                return deferred;
            }
            Texture texture;
            // Kinds 1 and 3 require a result: kind 3 falls back to its blob, and a kind-1 texture
            // that is not loaded throws MissingGameTextureException.
            if (kind == 1 || kind == 3)
            {
                texture = kind == 3 && ProbeForcePortableTextures ? null : FindAsset(key);
                if (texture != null && kind == 3) _prefetch?.Discard(hash);
                if (texture == null && kind == 3) texture = ReadTextureBlob(hash);
                if (texture == null) throw new MissingGameTextureException(key);
            }
            else if (kind == 2) texture = ReadTextureBlob(key);
            else throw new InvalidDataException("Invalid texture record.");
            _read.Add("texture:" + key, texture);
            return texture;
        }

        /// <summary>
        /// Forces the next lookup to run a full index pass.
        /// </summary>
        internal static void ProbeReindexAssets() { _assetsIndexed = false; _indexCandidates = null; }

        /// <summary>
        /// Looks a key up in the index, finishing any partial scan first. When the key is absent
        /// and the index is at least 10 s old, it rescans once per instance; for example, an index
        /// built at t = 100 is rescanned by a miss at t = 112 but not at t = 105. The name fallback
        /// comes last.
        /// </summary>
        private Texture FindAsset(string key)
        {
            if (!_assetsIndexed || _indexCandidates != null) IndexAssets();
            if (TryIndexedAsset(key, out var found)) return found;
            float now = Time.realtimeSinceStartup;
            if (!_assetsRescanned && now - _assetsIndexedAt >= AssetRescanSeconds)
            {
                _assetsRescanned = true;
                IndexAssets();
                if (TryIndexedAsset(key, out found)) return found;
            }
            return TryRenamedAsset(key, out found) ? found : null;
        }

        /// <summary>
        /// Succeeds only when the key is indexed and its texture is still alive.
        /// </summary>
        static bool TryIndexedAsset(string key, out Texture texture)
        {
            texture = null;
            return AssetsByKey.TryGetValue(key, out var reference) &&
                reference.TryGetTarget(out texture) && texture != null;
        }

        /// <summary>
        /// Falls back to a loaded texture that has the same name under a different key. It succeeds
        /// only when exactly one key produced that name, and it logs each such substitution once.
        /// </summary>
        static bool TryRenamedAsset(string key, out Texture texture)
        {
            texture = null;
            if (!TextureKeys.TryNameKey(key, out string name) ||
                !AssetsByName.TryGetValue(name, out NamedAsset named) ||
                named.Texture == null ||
                !named.Texture.TryGetTarget(out texture) || texture == null) return false;
            if (RenamedReported.Add(key))
                PortalPreviewPlugin.Diag("[portal preview] texture " + key +
                    " not loaded; using the game's " + named.Key);
            return true;
        }

        /// <summary>
        /// The first key seen for a name is kept. A second, different key clears the texture
        /// reference, so the name stays ambiguous until the next full pass clears AssetsByName.
        /// </summary>
        static void IndexByName(string key, Texture texture)
        {
            if (!TextureKeys.TryNameKey(key, out string name)) return;
            if (!AssetsByName.TryGetValue(name, out NamedAsset existing))
                AssetsByName.Add(name, new NamedAsset
                {
                    Key = key,
                    Texture = new WeakReference<Texture>(texture)
                });
            else if (existing.Key != key) existing.Texture = null;
        }

        internal static double LastIndexMs { get; private set; }

        /// <summary>
        /// Restarts the scan and runs it to the end in one call.
        /// </summary>
        private static void IndexAssets()
        {
            _indexCandidates = null; _assetsIndexed = false;
            IndexAssetsStep(long.MaxValue);
        }

        /// <summary>
        /// Indexes loaded textures in time slices and returns true once the index is complete. A
        /// new scan clears both maps at its start, so lookups must not trust a partial scan. The
        /// clock is read only every 64 candidates, so one slice can run up to 63 candidates past
        /// sliceTicks.
        /// </summary>
        internal static bool IndexAssetsStep(long sliceTicks)
        {
            if (_assetsIndexed && _indexCandidates == null) return true;
            long start = Stopwatch.GetTimestamp(), mark = start;
            if (_indexCandidates == null)
            {
                PruneSnapshotTextures();
                _indexCandidates = Resources.FindObjectsOfTypeAll<Texture>();
                _indexCursor = 0;
                AssetsByKey.Clear();
                AssetsByName.Clear();
                LastIndexMs = 0;
            }
            while (_indexCursor < _indexCandidates.Length)
            {
                var texture = _indexCandidates[_indexCursor++];
                if (texture != null && !IsSnapshotTexture(texture))
                {
                    string key = TextureKey(texture);
                    // Later textures with an existing key are not added to AssetsByKey, though
                    // IndexByName still sees them and can mark their name as ambiguous.
                    if (!AssetsByKey.ContainsKey(key))
                        AssetsByKey.Add(key, new WeakReference<Texture>(texture));
                    IndexByName(key, texture);
                }
                if ((_indexCursor & 63) == 0 &&
                    Stopwatch.GetTimestamp() - start >= sliceTicks)
                {
                    LastIndexMs += Elapsed(ref mark);
                    return false;
                }
            }
            _indexCandidates = null; _assetsIndexed = true;
            _assetsIndexedAt = Time.realtimeSinceStartup;
            LastIndexMs += Elapsed(ref mark);
            return true;
        }

        /// <summary>
        /// Matches by instance ID and then checks the weak reference points to the same object, so
        /// a dead entry whose ID now belongs to another texture is removed instead of hiding it.
        /// </summary>
        private static bool IsSnapshotTexture(Texture texture)
        {
            int id = texture.GetInstanceID();
            if (!SnapshotTextures.TryGetValue(id, out var reference)) return false;
            if (reference.TryGetTarget(out var existing) && existing == texture) return true;
            SnapshotTextures.Remove(id); return false;
        }

        private static void PruneSnapshotTextures()
        {
            foreach (int id in new List<int>(SnapshotTextures.Keys))
                if (!SnapshotTextures[id].TryGetTarget(out var texture) || texture == null)
                    SnapshotTextures.Remove(id);
        }

        /// <summary>
        /// Rebuilds a stored texture as a new owned snapshot texture. Sizes are limited to 16384
        /// per side and anisotropy to 16, and cube faces must be square. The format field selects
        /// the native, DXT5 or RGBA32/RGBAFloat branch.
        /// </summary>
        private Texture ReadTextureBlob(string hash)
        {
            using (var r = OpenBlob(hash))
            {
            string name = r.ReadString();
            int width = Count(r, 16384), height = Count(r, 16384);
            bool cube = r.ReadBoolean();
            if (width == 0 || height == 0 || cube && width != height) throw new InvalidDataException("Invalid texture dimensions.");
            var filter = (FilterMode)r.ReadInt32(); var wrap = (TextureWrapMode)r.ReadInt32();
            int anisoLevel = Count(r, 16);
            var format = (TextureFormat)r.ReadInt32();
            Texture texture;
            // The native branch allows 1 to 16 mips and requires the payload to match the new
            // texture's raw size exactly. The texture is owned before that check, so a mismatch
            // leaves it for the owner to destroy. Apply(false, true) uploads it and drops the CPU
            // copy.
            if ((int)format == -1 && !cube)
            {
                var nativeFormat = (TextureFormat)r.ReadInt32();
                bool linear = r.ReadBoolean();
                int mips = Count(r, 16);
                if (mips < 1) throw new InvalidDataException("Invalid texture mip count.");
                var native = Bytes(r, PortalArchiveStorage.MaxBlobBytes);
                var restored = new Texture2D(width, height, nativeFormat, mips, linear)
                { name = name };
                restored.filterMode = filter; restored.wrapMode = wrap;
                restored.anisoLevel = anisoLevel; restored.hideFlags = HideFlags.HideAndDontSave;
                _owned.Add(restored);
                SnapshotTextures[restored.GetInstanceID()] = new WeakReference<Texture>(restored);
                if (restored.GetRawTextureData().Length != native.Length)
                    throw new InvalidDataException("Invalid native texture byte count.");
                restored.LoadRawTextureData(native); restored.Apply(false, true);
                return restored;
            }
            // The stored mip count only decides whether a mip chain is created, and the raw data
            // is loaded without a size check.
            if (format == TextureFormat.DXT5 && !cube)
            {
                int mips = Count(r, 16);
                var native = Bytes(r, PortalArchiveStorage.MaxBlobBytes);
                var restored = new Texture2D(width, height, TextureFormat.DXT5, mips > 1)
                { name = name };
                restored.filterMode = filter; restored.wrapMode = wrap;
                restored.anisoLevel = anisoLevel; restored.hideFlags = HideFlags.HideAndDontSave;
                _owned.Add(restored);
                SnapshotTextures[restored.GetInstanceID()] = new WeakReference<Texture>(restored);
                restored.LoadRawTextureData(native); restored.Apply(false, true);
                return restored;
            }
            switch (format)
            {
                // The 2D case only occurs for records without the -1 marker; cubes always use it.
                // Mips are created here and generated by Apply(true).
                case TextureFormat.RGBA32: case TextureFormat.RGBAFloat:
                    var restored = cube ? (Texture)new Cubemap(width, format, true)
                        : new Texture2D(width, height, format, true, format == TextureFormat.RGBAFloat);
                    restored.name = name; restored.filterMode = filter; restored.wrapMode = wrap; restored.anisoLevel = anisoLevel;
                    restored.hideFlags = HideFlags.HideAndDontSave;
                    texture = restored;
                    _owned.Add(texture);
                    SnapshotTextures[texture.GetInstanceID()] = new WeakReference<Texture>(texture);
                    for (int face = 0; face < (cube ? 6 : 1); face++)
                    {
                        // Each face must hold exactly width × height pixels; a 256 × 256 RGBA32
                        // face is 262,144 bytes.
                        var data = Bytes(r, PortalArchiveStorage.MaxBlobBytes); int bytesPerPixel = format == TextureFormat.RGBAFloat ? 16 : 4;
                        if (data.Length != (long)width * height * bytesPerPixel) throw new InvalidDataException("Invalid texture pixel count.");
                        if (texture is Texture2D tex2d) tex2d.SetPixelData(data, 0);
                        else if (format == TextureFormat.RGBA32)
                            ((Cubemap)texture).SetPixelData(data, 0, (CubemapFace)face);
                        else
                        {
                            // Float cube faces are converted through a Color array, four floats
                            // per pixel.
                            var floats = new float[data.Length / 4]; Buffer.BlockCopy(data, 0, floats, 0, data.Length);
                            var pixels = new Color[width * height];
                            for (int i = 0; i < pixels.Length; i++)
                                pixels[i] = new Color(floats[i * 4], floats[i * 4 + 1], floats[i * 4 + 2], floats[i * 4 + 3]);
                            ((Cubemap)texture).SetPixels(pixels, (CubemapFace)face);
                        }
                    }
                    if (texture is Texture2D color2d) color2d.Apply(true);
                    else ((Cubemap)texture).Apply(true);
                    break;
                default: throw new InvalidDataException("Unsupported portal texture format.");
            }
            return texture;
            }
        }

        /// <summary>
        /// Writes a presence flag and then the hash of a material blob. The blob holds shader name,
        /// render queue, instancing, keywords and every shader property by type, plus extra
        /// sections for terrain and water shaders. Texture properties write their own records
        /// inside the blob, which can trigger nested Blob calls.
        /// </summary>
        internal void WriteMaterial(BinaryWriter writer, Material material)
        {
            writer.Write(material != null);
            if (material == null) return;
            writer.Write(Blob(material, w =>
                {
            w.Write(material.name);
            w.Write(material.shader.name); w.Write(material.renderQueue); w.Write(material.enableInstancing);
            w.Write(material.shaderKeywords.Length);
            foreach (string keyword in material.shaderKeywords) w.Write(keyword);
            var shader = material.shader;
            w.Write(shader.GetPropertyCount());
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i); var type = shader.GetPropertyType(i);
                w.Write(name); w.Write((int)type);
                switch (type)
                {
                    case ShaderPropertyType.Color: Vector(w, material.GetColor(name)); break;
                    case ShaderPropertyType.Vector: Vector(w, material.GetVector(name)); break;
                    case ShaderPropertyType.Texture:
                        WriteTexture(w, material.GetTexture(name));
                        Vector(w, material.GetTextureScale(name)); Vector(w, material.GetTextureOffset(name)); break;
                    case ShaderPropertyType.Int: w.Write(material.GetInteger(name)); break;
                    // Float and Range properties fall through to GetFloat here; ReadMaterial
                    // accepts only those two types after the named ones.
                    default: w.Write(material.GetFloat(name)); break;
                }
            }
            // Shaders are treated as terrain by a "terrain" or "heightmap" substring in their
            // name, in any case, and then also save the cleared mask texture and the depth array.
            bool isTerrain = shader.name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                shader.name.IndexOf("heightmap", StringComparison.OrdinalIgnoreCase) >= 0;
            w.Write(isTerrain);
            if (isTerrain)
            {
                WriteTexture(w, material.GetTexture("_ClearedMaskTex"));
                var depth = material.GetFloatArray("_depth") ?? Array.Empty<float>();
                w.Write(depth.Length); foreach (var value in depth) w.Write(value);
            }
            // A water section needs "water" in the shader name plus a water property or the
            // preview's frozen water shader; each optional float is preceded by its own flag.
            bool isWater = shader.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 &&
                           (material.HasProperty("_WaterTime") || material.HasProperty("_UseGlobalWind") ||
                            shader.name == "PortalPreview/FrozenWater");
            w.Write(isWater);
            if (isWater)
            {
                bool time = material.HasProperty("_WaterTime");
                w.Write(time); if (time) w.Write(material.GetFloat("_WaterTime"));
                bool wind = material.HasProperty("_UseGlobalWind");
                w.Write(wind); if (wind) w.Write(material.GetFloat("_UseGlobalWind"));
                var depth = material.GetFloatArray("_depth") ?? Array.Empty<float>();
                w.Write(depth.Length); foreach (var value in depth) w.Write(value);
            }
                }));
        }

        /// <summary>
        /// Rebuilds a material from its hash and caches it. The blob is opened with retention
        /// because its texture records can throw PendingPortalBlobException, and the retry then
        /// reuses the kept payload. A shader that cannot be found throws.
        /// </summary>
        internal Material ReadMaterial(BinaryReader reader)
        {
            if (!reader.ReadBoolean()) return null;
            string hash = reader.ReadString();
            if (_read.TryGetValue("material:" + hash, out var cached)) return (Material)cached;
            using (var r = OpenBlob(hash, retainForRetry: true))
            {
            string name = r.ReadString(); string shaderName = r.ReadString();
            var shader = PortalProjection.FindShader(shaderName);
            if (shader == null) throw new InvalidDataException("Required shader unavailable: " + shaderName);
            var material = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            _owned.Add(material);
            material.renderQueue = r.ReadInt32(); material.enableInstancing = r.ReadBoolean();
            // Up to 256 keywords and 1024 properties; any other property type throws.
            var keywords = new string[Count(r, 256)]; for (int i = 0; i < keywords.Length; i++) keywords[i] = r.ReadString();
            material.shaderKeywords = keywords;
            for (int properties = Count(r, 1024); properties > 0; properties--)
            {
                string property = r.ReadString();
                switch ((ShaderPropertyType)r.ReadInt32())
                {
                    case ShaderPropertyType.Color: material.SetColor(property, Vector(r)); break;
                    case ShaderPropertyType.Vector: material.SetVector(property, Vector(r)); break;
                    case ShaderPropertyType.Texture:
                        material.SetTexture(property, ReadTexture(r));
                        material.SetTextureScale(property, Vector(r)); material.SetTextureOffset(property, Vector(r)); break;
                    case ShaderPropertyType.Int: material.SetInteger(property, r.ReadInt32()); break;
                    case ShaderPropertyType.Float: case ShaderPropertyType.Range: material.SetFloat(property, r.ReadSingle()); break;
                    default: throw new InvalidDataException("Unsupported shader property type.");
                }
            }
            if (r.ReadBoolean())
            {
                material.SetTexture("_ClearedMaskTex", ReadTexture(r));
                // Depth arrays are limited to 64 values, and an empty array is not applied.
                var depth = new float[Count(r, 64)];
                for (int i = 0; i < depth.Length; i++) depth[i] = r.ReadSingle();
                if (depth.Length != 0) material.SetFloatArray("_depth", depth);
            }
            if (r.ReadBoolean())
            {
                if (r.ReadBoolean()) material.SetFloat("_WaterTime", r.ReadSingle());
                if (r.ReadBoolean()) material.SetFloat("_UseGlobalWind", r.ReadSingle());
                var depth = new float[Count(r, 64)];
                for (int i = 0; i < depth.Length; i++) depth[i] = r.ReadSingle();
                if (depth.Length != 0) material.SetFloatArray("_depth", depth);
            }
            PortalSnapshot.RestoreWaterMask(material);
            _read.Add("material:" + hash, material); return material;
            }
        }

        /// <summary>
        /// Round-trips loaded, archivable meshes of up to 100,000 vertices through WriteMesh and
        /// ReadMesh and compares every attribute byte of every vertex, reading each attribute at
        /// its own offset in each layout. After 64 meshes, only names containing "floor" are
        /// checked. It throws unless at least one restored mesh had an attribute at a different
        /// offset, then writes a PASS report.
        /// </summary>
        internal static void VerifyMeshFidelity(string directory)
        {
            var owned = new List<Object>();
            var archive = new PortalArchive(Path.Combine(directory, "mesh-fidelity"), owned);
            int checkedMeshes = 0; int repacked = 0;
            try
            {
                foreach (var original in Resources.FindObjectsOfTypeAll<Mesh>())
                {
                    if (original == null || original.hideFlags == HideFlags.HideAndDontSave ||
                        original.name.StartsWith("Frozen ") ||
                        original.vertexCount == 0 || original.vertexCount > 100000 ||
                        !CanArchiveMesh(original, out _)) continue;
                    if (checkedMeshes >= 64 && original.name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    using (var payload = new MemoryStream())
                    {
                        using (var writer = new BinaryWriter(payload, Encoding.UTF8, true)) archive.WriteMesh(writer, original);
                        payload.Position = 0;
                        using (var reader = new BinaryReader(payload, Encoding.UTF8, true))
                        {
                            var restored = archive.ReadMesh(reader);
                            var originalBuffers = new byte[original.vertexBufferCount][];
                            var restoredBuffers = new byte[restored.vertexBufferCount][];
                            for (int s = 0; s < originalBuffers.Length; s++)
                            {
                                using (var buffer = original.GetVertexBuffer(s))
                                { originalBuffers[s] = new byte[buffer.count * buffer.stride]; buffer.GetData(originalBuffers[s]); }
                                using (var buffer = restored.GetVertexBuffer(s))
                                { restoredBuffers[s] = new byte[buffer.count * buffer.stride]; buffer.GetData(restoredBuffers[s]); }
                            }
                            bool movedOffset = false;
                            foreach (var attribute in original.GetVertexAttributes())
                            {
                                int sourceOffset = original.GetVertexAttributeOffset(attribute.attribute);
                                int restoredOffset = restored.GetVertexAttributeOffset(attribute.attribute);
                                movedOffset |= sourceOffset != restoredOffset;
                                int stream = attribute.stream; int bytes = AttributeBytes(attribute);
                                for (int vertex = 0; vertex < original.vertexCount; vertex++)
                                    for (int b = 0; b < bytes; b++)
                                        if (originalBuffers[stream][vertex * original.GetVertexBufferStride(stream) + sourceOffset + b] !=
                                            restoredBuffers[stream][vertex * restored.GetVertexBufferStride(stream) + restoredOffset + b])
                                            throw new InvalidDataException("Mesh fidelity failed: " + original.name + " " + attribute.attribute + " vertex " + vertex);
                            }
                            checkedMeshes++;
                            if (movedOffset) repacked++;
                        }
                    }
                }
                if (repacked == 0) throw new InvalidDataException(
                    "Mesh probe did not exercise an imported noncanonical layout.");
                File.WriteAllText(Path.Combine(directory, "mesh-fidelity.txt"),
                    "PASS " + checkedMeshes + " native meshes; " + repacked +
                    " reordered layouts; all attribute bytes preserved.\n");
            }
            finally { foreach (var item in owned) Object.Destroy(item); }
        }

        /// <summary>
        /// Lists every loaded 2D texture with its mip, filter and readability data. Up to 16 of the
        /// largest unreadable textures whose names contain the listed material words are then saved
        /// as fallbacks and read back, and the pixel error is reported at native size and at twice
        /// that size.
        /// </summary>
        internal static void ProbeTextureFidelity(string directory)
        {
            var report = new List<string>();
            var candidates = new List<Texture2D>();
            foreach (var texture in Resources.FindObjectsOfTypeAll<Texture2D>())
            {
                if (IsSnapshotTexture(texture) || texture.name.StartsWith("Frozen")) continue;
                report.Add("LIVE " + TextureKey(texture) + " mips=" + texture.mipmapCount + " readable=" + texture.isReadable + " " +
                           "bias=" + texture.mipMapBias + " filter=" + texture.filterMode + " aniso=" + texture.anisoLevel);
                if (texture.width >= 64 && texture.height >= 64 && !texture.isReadable &&
                    (texture.name.Contains("wood") || texture.name.Contains("stone") ||
                     texture.name.Contains("rock") || texture.name.Contains("snow") ||
                     texture.name.Contains("grass")))
                    candidates.Add(texture);
            }
            report.Sort();
            report.Insert(0, "Global mip limit " + QualitySettings.globalTextureMipmapLimit +
                "; color space " + QualitySettings.activeColorSpace);
            File.WriteAllLines(Path.Combine(directory, "live-textures.txt"), report);
            candidates.Sort((a, b) => ((long)b.width * b.height).CompareTo((long)a.width * a.height));
            var owned = new List<Object>();
            var archive = new PortalArchive(Path.Combine(directory, "texture-fidelity"), owned);
            try
            {
                report.Clear();
                foreach (var original in candidates.GetRange(0, Math.Min(16, candidates.Count)))
                {
                    string hash = SaveFallbackHash(archive._directory, original);
                    var restored = archive.ReadTextureBlob(hash);
                    report.Add(
                        TextureKey(original) + " -> " + TextureKey(restored) +
                        "; mip " + original.mipmapCount + "/" + restored.mipmapCount +
                        "; bias " + original.mipMapBias + "/" + restored.mipMapBias +
                        "; filter " + original.filterMode + "/" + restored.filterMode +
                        "; pixel error native " + SampleDifference(original, restored,
                            original.width, original.height).ToString("F6") +
                        ", magnified " + SampleDifference(original, restored,
                            original.width * 2, original.height * 2).ToString("F6"));
                }
                File.WriteAllLines(Path.Combine(directory, "texture-fidelity.txt"), report);
            }
            finally { foreach (var item in owned) Object.Destroy(item); }
        }

        /// <summary>
        /// Returns the mean absolute RGB difference scaled to 0..1, with each side capped at 4096
        /// pixels; if every channel differs by 51, the result is 51 / 255 = 0.2.
        /// </summary>
        private static float SampleDifference(Texture original, Texture restored, int width, int height)
        {
            width = Math.Min(width, 4096); height = Math.Min(height, 4096);
            var reference = SamplePixels(original, width, height);
            var actual = SamplePixels(restored, width, height);
            double error = 0;
            for (int i = 0; i < reference.Length; i++)
                error += Math.Abs(reference[i].r - actual[i].r) + Math.Abs(reference[i].g - actual[i].g) + Math.Abs(reference[i].b - actual[i].b);
            return (float)(error / ((double)reference.Length * 3 * 255));
        }

        /// <summary>
        /// Blits the texture into a linear ARGB32 target of the requested size and reads it back,
        /// restoring the previous target afterwards.
        /// </summary>
        private static Color32[] SamplePixels(Texture texture, int width, int height)
        {
            var previous = RenderTexture.active;
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear);
            var sample = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            try
            {
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                sample.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                return sample.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                Object.Destroy(sample);
            }
        }

        /// <summary>
        /// Layout of a loaded mesh used as evidence for a legacy mesh's buffer layout:
        /// per-attribute offsets in the same order as Attributes, and one stride per stream.
        /// </summary>
        private sealed class SourceLayout
        {
            internal int Vertices;
            internal Bounds Bounds;
            internal VertexAttributeDescriptor[] Attributes;
            internal int[] Offsets;
            internal int[] Strides;
        }

        /// <summary>
        /// Finds the layout a legacy mesh most likely had by matching a loaded mesh with the same
        /// name, vertex count, attribute list and bounds within a squared distance of 0.0001.
        /// Several matches are accepted only when they agree on strides and offsets; otherwise the
        /// result is null.
        /// </summary>
        private SourceLayout LegacyLayout(string meshName, int vertices, Bounds bounds,
            VertexAttributeDescriptor[] attributes)
        {
            if (_legacyLayouts == null)
            {
                _legacyLayouts = new Dictionary<string, List<SourceLayout>>();
                foreach (var source in Resources.FindObjectsOfTypeAll<Mesh>())
                {
                    // Never treat a frozen replacement as evidence for an
                    // original asset's historical combined-buffer layout.
                    if (source == null ||
                        source.hideFlags == HideFlags.HideAndDontSave ||
                        source.name.StartsWith("Frozen ")) continue;
                    // Offsets and strides are recorded per mesh so that a match supplies both the
                    // source positions and the row size.
                    var layout = new SourceLayout
                    {
                        Vertices = source.vertexCount, Bounds = source.bounds,
                        Attributes = source.GetVertexAttributes(),
                        Strides = new int[source.vertexBufferCount]
                    };
                    layout.Offsets = new int[layout.Attributes.Length];
                    for (int i = 0; i < layout.Attributes.Length; i++)
                        layout.Offsets[i] = source.GetVertexAttributeOffset(
                            layout.Attributes[i].attribute);
                    for (int i = 0; i < layout.Strides.Length; i++)
                        layout.Strides[i] = source.GetVertexBufferStride(i);
                    if (!_legacyLayouts.TryGetValue(source.name, out var values))
                        _legacyLayouts[source.name] = values = new List<SourceLayout>();
                    values.Add(layout);
                }
            }
            // Instantiate appends "(Clone)" to the name of every mesh it
            // copies, so a mesh taken from an instantiated renderer reads back
            // under a name its asset does not carry.
            if (!_legacyLayouts.TryGetValue(meshName.Replace("(Clone)", ""), out var candidates))
                return null;
            SourceLayout match = null;
            foreach (var source in candidates)
            {
                if (source.Vertices != vertices || source.Attributes.Length != attributes.Length)
                    continue;
                // Vertex counts repeat across unrelated meshes with the same
                // name.  Prefer an exact local-bounds fingerprint; reject
                // ambiguity instead of reconstructing a stream from the wrong
                // mesh asset.
                if ((source.Bounds.center - bounds.center).sqrMagnitude > 0.0001f ||
                    (source.Bounds.size - bounds.size).sqrMagnitude > 0.0001f) continue;
                bool layoutMatch = true;
                for (int i = 0; i < attributes.Length; i++)
                    layoutMatch &= source.Attributes[i].Equals(attributes[i]);
                if (!layoutMatch) continue;
                if (match != null)
                {
                    if (match.Strides.Length != source.Strides.Length) return null;
                    for (int i = 0; i < match.Strides.Length; i++)
                        if (match.Strides[i] != source.Strides[i]) return null;
                    for (int i = 0; i < match.Offsets.Length; i++)
                        if (match.Offsets[i] != source.Offsets[i]) return null;
                }
                match = source;
            }
            return match;
        }

        /// <summary>
        /// Bytes taken by one attribute, which is component width times dimension: Float32 × 3 is
        /// 12, and UNorm8 × 4 is 4. Dimensions outside 1–4 and any other format throw.
        /// </summary>
        private static int AttributeBytes(VertexAttributeDescriptor attribute)
        {
            if (attribute.dimension < 1 || attribute.dimension > 4)
                throw new InvalidDataException("Invalid vertex attribute dimension.");
            int width;
            switch (attribute.format)
            {
                case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    width = 4;
                    break;
                case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    width = 2;
                    break;
                case VertexAttributeFormat.UNorm8: case VertexAttributeFormat.SNorm8:
                case VertexAttributeFormat.UInt8: case VertexAttributeFormat.SInt8:
                    width = 1;
                    break;
                default: throw new InvalidDataException("Unsupported vertex attribute format.");
            }
            return width * attribute.dimension;
        }

        /// <summary>
        /// Save statistics gathered across Blob calls and batches. TotalMs is the sum of the three
        /// phases, and Blob uses it to leave out the time of nested calls.
        /// </summary>
        internal sealed class SaveTimings
        {
            public double GatherMs, HashMs, WriteMs;
            public int Blobs, NewBlobs;
            public long Bytes, PeakWriteBytes;
            public int PeakWriteJobs, PeakWriteWorkers;
            public double TotalMs { get { return GatherMs + HashMs + WriteMs; } }
            public override string ToString()
            {
                return Blobs + " blobs (" + NewBlobs + " new, " + (Bytes / 1048576.0).ToString("F1") +
                    " MB): gather " + GatherMs.ToString("F0") + " / hash " + HashMs.ToString("F0") +
                    " (" + (Sha256.Native ? "system" : "managed") + ") / write queue/wait " +
                    WriteMs.ToString("F0") + " ms; write peak " +
                    (PeakWriteBytes / 1048576.0).ToString("F1") + " MB/" + PeakWriteJobs +
                    " jobs/" + PeakWriteWorkers + " workers";
            }
        }
        /// <summary>
        /// One pending readback: the range [Offset, Offset + Length) of Destination, read from
        /// either Buffer or Temporary. Submitted is set once a request exists, and Format is the
        /// CPU format used when the temporary has to be read synchronously.
        /// </summary>
        private sealed class GpuFill
        {
            public MemoryStream Destination;
            public int Offset;
            public int Length;
            public AsyncGPUReadbackRequest Request;
            public bool Submitted;
            public GraphicsBuffer Buffer;
            public RenderTexture Temporary;
            public TextureFormat Format;
        }
        /// <summary>
        /// A cached fallback: the source texture, the conditions it was made under and its hash.
        /// VerifiedLength of -1 means unverified; otherwise length and last write time identify the
        /// file as last checked.
        /// </summary>
        class AssetBlob { public WeakReference<Texture> Texture; public uint UpdateCount; public int Limit; public int BlobLimit; public string Hash; public long VerifiedLength = -1; public DateTime VerifiedWriteUtc; }
        class NamedAsset { public string Key; public WeakReference<Texture> Texture; }
        /// <summary>
        /// A cheap check by file metadata that avoids rehashing; any change in size or write time
        /// makes it fail.
        /// </summary>
        bool StillVerified(AssetBlob blob)
        {
            if (blob.VerifiedLength < 0) return false;
            var info = new FileInfo(BlobPath(Path.Combine(_directory, "blobs"), blob.Hash));
            return info.Exists && info.Length == blob.VerifiedLength &&
                info.LastWriteTimeUtc == blob.VerifiedWriteUtc;
        }
        /// <summary>
        /// Validates the blob file against its hash and stamps it on success.
        /// </summary>
        bool Verify(AssetBlob blob)
        {
            if (!PortalArchiveStorage.IsValid(BlobPath(Path.Combine(_directory, "blobs"), blob.Hash),
                blob.Hash)) return false;
            MarkVerified(blob);
            return true;
        }
        /// <summary>
        /// A missing file resets the stamp, so the next reuse has to validate fully.
        /// </summary>
        void MarkVerified(AssetBlob blob)
        {
            var info = new FileInfo(BlobPath(Path.Combine(_directory, "blobs"), blob.Hash));
            if (!info.Exists) { blob.VerifiedLength = -1; return; }
            blob.VerifiedLength = info.Length;
            blob.VerifiedWriteUtc = info.LastWriteTimeUtc;
        }
        /// <summary>
        /// Clears the stamps of every cached fallback with this hash, so the next reuse has to
        /// validate fully.
        /// </summary>
        internal static void ForgetVerifiedBlob(string hash)
        {
            foreach (var blob in AssetBlobCache.Values)
                if (blob.Hash == hash) blob.VerifiedLength = -1;
        }
        /// <summary>
        /// Strong array of textures being scanned, with the position of the next candidate; the
        /// array is non-null only while a scan is unfinished.
        /// </summary>
        static Texture[] _indexCandidates; static int _indexCursor;

        /// <summary>
        /// Acts only during a partial scan: it drops the candidate array and the partial key map. A
        /// finished index is left as it is.
        /// </summary>
        internal static void CancelAssetIndex()
        {
            if (_indexCandidates == null) return;
            _indexCandidates = null;
            _indexCursor = 0;
            AssetsByKey.Clear();
            _assetsIndexed = false;
            _assetsIndexedAt = 0;
        }

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target, where CreateNew refuses an
        /// existing file, and then publishes it to the target path. Flush(flushToDisk) pushes the
        /// bytes to disk when flushToDisk is set, and any temporary file left behind, for instance
        /// when writing or publishing throws, is deleted.
        /// </summary>
        internal static void AtomicWrite(string path, byte[] bytes, bool flushToDisk = true)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { stream.Write(bytes, 0, bytes.Length); stream.Flush(flushToDisk); }
                PortalArchiveStorage.Publish(temporary, path); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
