using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PortalPreview {
// Removes blobs that no portal manifest references any more. A state file
// records the last full scan so an unchanged store is not rescanned on every
// start.
internal static class BlobCollection {
    internal const string StateFile = "blob-cleanup.state";
    // Version 2 counts *.bin files; a state of any other version is ignored.
    const string StateVersion = "2";
    /// <summary>
    /// Blob files are named by the first 32 hex digits of the hash.
    /// </summary>
    internal static string Key(string hash) =>
        hash.Length > 32 ? hash.Substring(0, 32) : hash;
    internal static string PathOf(string blobs, string hash) {
        string normal = Path.Combine(blobs, Key(hash) + ".bin");
        // Full-hash file names are used only when no short-named file exists.
        if (hash.Length > 32 && !File.Exists(normal)) {
            string legacy = Path.Combine(blobs, hash + ".bin");
            if (File.Exists(legacy)) return legacy;
        }
        return normal;
    }
    internal struct Result {
        public int Blobs;
        public long Bytes;
        public bool Aborted;
        public bool Skipped;
    }
    internal static Result Collect(string directory, DateTime nowUtc,
        TimeSpan grace, object gate) {
        Result result = new Result();
        string blobs = Path.Combine(directory, "blobs");
        if (!Directory.Exists(blobs)) return result;
        string state = Path.Combine(directory, StateFile);
        string manifests = ManifestFingerprint(directory);
        string saved; int bins; DateTime rescanAfter;
        // Skip when the portal set (name+size+mtime fingerprint), the blob
        // count and any pending expiry are unchanged since the last full scan.
        if (TryReadState(state, out saved, out bins, out rescanAfter) &&
            saved == manifests && bins == CountBlobs(blobs) &&
            nowUtc < rescanAfter) {
            result.Skipped = true;
            return result;
        }
        // Manifests modified after this moment make the reference set stale.
        DateTime started = nowUtc;
        var references = new BlobReferences();
        // Scan every manifest so no blob it references is deleted.
        foreach (string path in Manifests(directory)) {
            try { using (FileStream stream = OpenShared(path))
                    references.Scan(stream); }
            // Deleted between listing and opening.
            catch (FileNotFoundException) { }
        }
        // Referenced blobs may reference further blobs; each one read is
        // also checked against its hash.
        string hash;
        // Blobs found while reading blobs are queued too, so this runs until no new references
        // appear.
        while (references.TryNext(out hash)) {
            string path = PathOf(blobs, hash);
            try { using (FileStream stream = OpenShared(path))
                using (var inflated = new System.IO.Compression.DeflateStream(
                    stream, System.IO.Compression.CompressionMode.Decompress))
                    if (!references.ScanVerified(inflated, hash))
                        throw new InvalidDataException(
                            "Portal blob checksum mismatch.");
            } catch (Exception e) when (e is IOException ||
                e is InvalidDataException ||
                e is UnauthorizedAccessException) {
                throw new IOException("Cannot complete portal blob cleanup: " +
                    path, e);
            }
        }
        // MaxValue means no young unreferenced blob forces an earlier rescan.
        rescanAfter = DateTime.MaxValue;
        // Unreferenced blobs expire by age; younger ones set the next rescan.
        var candidates = new List<FileInfo>();
        foreach (string blobFile in Directory.GetFiles(blobs, "*.bin")) {
            if (references.Reaches(Path.GetFileNameWithoutExtension(blobFile)))
                continue;
            var info = new FileInfo(blobFile);
            // Grace protects blobs written just before their manifest; e.g. a blob 10 minutes old
            // under a 1-hour grace is kept and sets a rescan in 50 minutes.
            if (nowUtc - info.LastWriteTimeUtc < grace) {
                DateTime due = info.LastWriteTimeUtc + grace;
                if (due < rescanAfter) rescanAfter = due;
                continue;
            }
            candidates.Add(info);
        }
        // Deletes in batches of 100, holding the gate only per batch so writers are not stalled
        // for the whole sweep.
        for (int index = 0; index < candidates.Count; index += 100) {
            lock (gate) {
                // A manifest saved after the scan started may reference a
                // candidate, so stop deleting.
                if (SavedSince(directory, started)) {
                    result.Aborted = true;
                    return result;
                }
                for (int item = index; item < Math.Min(index + 100,
                    candidates.Count); item++) {
                    result.Bytes += candidates[item].Length;
                    candidates[item].Delete();
                    result.Blobs++;
                }
            }
        }
        // Index lines whose blob file no longer exists are dropped.
        if (candidates.Count > 0) PruneAssetIndex(blobs, gate);
        lock (gate) {
            // Only record the scan if nothing changed while the collector ran.
            if (!SavedSince(directory, started) &&
                ManifestFingerprint(directory) == manifests) {
                // State errors are ignored; the next start then simply does a full scan.
                try { WriteState(state, manifests, CountBlobs(blobs), rescanAfter); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return result;
    }
    static string[] Manifests(string directory) =>
        Array.FindAll(Directory.GetFiles(directory, "*.portal*"), p =>
            !p.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
    static FileStream OpenShared(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
    static bool SavedSince(string directory, DateTime started) {
        foreach (string path in Manifests(directory))
            if (File.GetLastWriteTimeUtc(path) > started) return true;
        return false;
    }
    static void PruneAssetIndex(string blobs, object gate) {
        string path = Path.Combine(blobs, "asset-textures.index");
        lock (gate) {
            if (!File.Exists(path)) return;
            var kept = new List<string>();
            foreach (string entry in File.ReadAllLines(path)) {
                int tab = entry.LastIndexOf('\t');
                // The hash is the text after the last tab.
                if (tab > 0 && File.Exists(PathOf(blobs,
                    entry.Substring(tab + 1)))) kept.Add(entry);
            }
            File.WriteAllLines(path, kept);
        }
    }
    static int CountBlobs(string blobs) =>
        Directory.GetFiles(blobs, "*.bin").Length;
    // Name+size+mtime per manifest. Deterministic sort order, because the same
    // set must fingerprint the same regardless of the directory listing order.
    internal static string ManifestFingerprint(string directory) {
        string[] paths = Manifests(directory);
        Array.Sort(paths, StringComparer.Ordinal);
        var sb = new StringBuilder();
        foreach (string path in paths) {
            var info = new FileInfo(path);
            sb.Append(info.Name).Append('|').Append(info.Length).Append('|')
                .Append(info.LastWriteTimeUtc.Ticks).Append('\n');
        }
        return sb.ToString();
    }
    // Three lines: version, resulting blob count, rescan-after ticks; then the
    // manifest fingerprint (multi-line, so it sits last).
    static bool TryReadState(string path, out string manifests, out int blobs,
        out DateTime rescanAfter) {
        // -1 and MinValue never match a real count or rescan time, so a failed read forces a scan.
        manifests = null; blobs = -1; rescanAfter = DateTime.MinValue;
        try {
            if (!File.Exists(path)) return false;
            // Split into at most four parts so the newlines inside the fingerprint stay in the
            // last part.
            string[] lines = File.ReadAllText(path).Split(
                new[] { '\n' }, 4);
            if (lines.Length < 4 || lines[0] != StateVersion) return false;
            blobs = int.Parse(lines[1], CultureInfo.InvariantCulture);
            rescanAfter = new DateTime(long.Parse(lines[2],
                CultureInfo.InvariantCulture), DateTimeKind.Utc);
            manifests = lines[3];
            return true;
        } catch (Exception e) when (e is IOException ||
            e is FormatException || e is OverflowException ||
            e is ArgumentException || e is UnauthorizedAccessException) {
            return false;
        }
    }
    static void WriteState(string path, string manifests, int blobs,
        DateTime rescanAfter) {
        string payload = StateVersion + '\n' +
            blobs.ToString(CultureInfo.InvariantCulture) + '\n' +
            rescanAfter.Ticks.ToString(CultureInfo.InvariantCulture) + '\n' +
            manifests;
        // The temp name is fixed, but it is only written under the collection
        // gate, so there is no contended writer.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, payload);
        // File.Move does not overwrite on .NET Standard, so the old state is deleted first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }
}
// Streaming scanner for hash references: a length byte of 64 followed by
// exactly 64 lowercase hex digits. Referenced blobs may reference further
// blobs, so the caller iterates to a fixed point.
internal sealed class BlobReferences {
    const int HashLength = 64;
    readonly HashSet<Key128> _reached = new HashSet<Key128>();
    readonly Queue<string> _pending = new Queue<string>();
    internal int Count => _reached.Count;
    internal bool TryNext(out string hash) {
        if (_pending.Count == 0) { hash = null; return false; }
        hash = _pending.Dequeue(); return true;
    }
    internal bool Reaches(string name) {
        Key128 key;
        // Names shorter than 32 characters or with non-lowercase-hex digits are never treated as
        // reached.
        return name.Length >= 32 && Key128.TryParse(name, out key) &&
            _reached.Contains(key);
    }
    internal void Scan(Stream stream) => Scan(stream, null);
    internal bool ScanVerified(Stream stream, string expectedHash) {
        using (var hasher = new Sha256.Hasher()) {
            Scan(stream, hasher);
            return Sha256.Hex(hasher.Finish()) == expectedHash;
        }
    }
    void Scan(Stream stream, Sha256.Hasher checksum) {
        int count = 0, read;
        // Carry the unscanned tail across reads so a token split by the read
        // boundary is not missed.
        while ((read = stream.Read(_buffer, count, _buffer.Length - count)) > 0) {
            checksum?.Append(_buffer, count, read);
            count += read;
            // ScanBuffer returns where it stopped; the unscanned tail, at most 64 bytes, is moved
            // to the front.
            int scanned = ScanBuffer(count);
            int carried = count - scanned;
            Buffer.BlockCopy(_buffer, scanned, _buffer, 0, carried);
            count = carried;
        }
    }
    int ScanBuffer(int length) {
        byte[] b = _buffer;
        int i = 0;
        // A prefix whose 64 digits are not all in the buffer ends the loop and is carried to the
        // next read.
        for (; i + HashLength < length; i++) {
            if (b[i] != HashLength) continue;
            // A partial run at the very end waits for more bytes.
            int j = 1;
            for (; j <= HashLength; j++) {
                byte c = b[i + j];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) break;
            }
            if (j <= HashLength) continue;
            // Only the first 32 digits are compared, so two hashes sharing that prefix count as
            // one reference.
            if (_reached.Add(Key128.From(b, i + 1)))
                _pending.Enqueue(System.Text.Encoding.ASCII.GetString(b, i + 1,
                    HashLength));
            i += HashLength;
        }
        return i;
    }
    // The first 32 hex digits packed into two 64-bit halves, which avoids
    // keeping a HashSet<string> of full hashes.
    readonly struct Key128 : IEquatable<Key128> {
        readonly ulong _high, _low;
        Key128(ulong high, ulong low) { _high = high; _low = low; }
        internal static Key128 From(byte[] data, int offset) {
            ulong high = 0, low = 0;
            for (int i = 0; i < 16; i++)
                high = (high << 4) | Nibble(data[offset + i]);
            for (int i = 16; i < 32; i++)
                low = (low << 4) | Nibble(data[offset + i]);
            return new Key128(high, low);
        }
        internal static bool TryParse(string name, out Key128 key) {
            ulong high = 0, low = 0;
            for (int i = 0; i < 32; i++) {
                char c = name[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) {
                    key = default(Key128);
                    return false;
                }
                if (i < 16)
                    high = (high << 4) | Nibble((byte)c);
                else
                    low = (low << 4) | Nibble((byte)c);
            }
            key = new Key128(high, low);
            return true;
        }
        static ulong Nibble(byte c) =>
            (ulong)(c <= '9' ? c - '0' : c - 'a' + 10);
        public bool Equals(Key128 other) =>
            _high == other._high && _low == other._low;
        public override bool Equals(object obj) =>
            obj is Key128 && Equals((Key128)obj);
        public override int GetHashCode() =>
            (_high ^ (_low * 11400714819323198485UL)).GetHashCode();
    }
    // 64 KiB read window plus room for one carried-over hash.
    readonly byte[] _buffer = new byte[(64 << 10) + HashLength];
}
}
