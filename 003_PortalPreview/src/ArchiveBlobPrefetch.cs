/*
 * Worker threads read hashed blobs through the supplied delegate and hold each result in _ready
 * until TryTake claims it. References are found by scanning the manifest and every fetched blob of
 * at most 1 MiB. All shared state is guarded by _gate, and every change pulses it. Workers wait on
 * _gate while nothing is queued or the retained bytes reach the budget. A TryTake miss puts its
 * hash on the demand queue, which workers serve before look-ahead references. Reads run outside
 * the lock, so Discard and Dispose leave a result in flight to be disposed by its worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
namespace PortalPreview {
// Reads reachable archive blobs on background threads while the caller takes
// them one at a time, within a fixed memory budget. Dispose() releases
// unclaimed buffers without waiting for workers blocked in file reads.
internal sealed class ArchiveBlobPrefetch : IDisposable {
    /// <summary>
    /// Retained bytes (96 MiB) at which workers stop reading and a TryTake miss evicts unclaimed
    /// buffers.
    /// </summary>
    const long MemoryBudget = 96L << 20;
    /// <summary>
    /// Fetched blobs longer than 1 MiB are kept but not searched for further references.
    /// </summary>
    const int ScanLimit = 1 << 20;
    readonly Func<string, Stream> _read;
    readonly object _gate = new object();
    /// <summary>
    /// _ahead holds references found by scanning; _demand holds hashes that a TryTake asked for,
    /// and workers serve it first.
    /// </summary>
    readonly Queue<string> _ahead = new Queue<string>(),
        _demand = new Queue<string>();
    /// <summary>
    /// _discovered keeps a scanned reference from being queued twice. _queued marks hashes still to
    /// be read, so a hash sitting in both queues is read only once. _demanded keeps a hash from
    /// entering _demand twice.
    /// </summary>
    readonly HashSet<string> _discovered = new HashSet<string>(),
        _queued = new HashSet<string>(), _demanded = new HashSet<string>(),
        _working = new HashSet<string>(), _discarded = new HashSet<string>();
    readonly Dictionary<string, Stream> _ready =
        new Dictionary<string, Stream>();
    readonly Dictionary<string, Exception> _errors =
        new Dictionary<string, Exception>();
    long _buffered;
    bool _stopped;
    internal ArchiveBlobPrefetch(byte[] manifest, Func<string, Stream> read,
        int workers = 0) {
        _read = read;
        EnqueueReferences(manifest, manifest.Length);
        // An explicit count is capped at 6. Otherwise the count is processors minus two, clamped
        // to 1..6, so 8 processors give 6 workers and 2 give 1.
        workers = workers > 0 ? Math.Min(6, workers) :
            Math.Max(1, Math.Min(6, Environment.ProcessorCount - 2));
        for (int i = 0; i < workers; i++)
            new Thread(Run) { IsBackground = true,
                Name = "PortalPreview blob prefetch " + i }.Start();
    }
    internal long RetainedBytes { get { lock (_gate) return _buffered; } }
    bool Full => _buffered >= MemoryBudget;

    /// <summary>
    /// Also true when the budget is full, because workers then wait until a buffer is taken or
    /// dropped.
    /// </summary>
    internal bool Idle {
        get {
            lock (_gate)
                return _stopped || (_queued.Count == 0 &&
                    _working.Count == 0) || Full;
        }
    }

    internal bool TryTake(string hash, out Stream result) {
        lock (_gate) {
            result = null;
            Exception error;
            // A failed read stays in _errors, so every later call for this hash throws it again
            // until Discard removes it.
            if (_errors.TryGetValue(hash, out error)) throw error;
            if (_ready.TryGetValue(hash, out result)) {
                _ready.Remove(hash);
                _buffered -= Retained(result);
                // Freeing bytes may lift the Full condition, so this wakes workers waiting in Run.
                Monitor.PulseAll(_gate);
                return true;
            }
            if (_stopped) throw new ObjectDisposedException(
                nameof(ArchiveBlobPrefetch));
            // A read is already in progress; the caller polls again later.
            if (_working.Contains(hash)) return false;
            // Workers do not read while Full, so unclaimed buffers are disposed in dictionary
            // enumeration order until the retained bytes fall under the budget.
            while (Full && _ready.Count > 0) {
                string victim = null;
                foreach (string key in _ready.Keys) { victim = key; break; }
                Stream unclaimed = _ready[victim];
                _ready.Remove(victim);
                _buffered -= Retained(unclaimed);
                unclaimed.Dispose();
            }
            // Asking again undoes an earlier Discard, so a worker will not skip this hash.
            _discarded.Remove(hash);
            _discovered.Add(hash);
            _queued.Add(hash);
            if (_demanded.Add(hash)) _demand.Enqueue(hash);
            Monitor.PulseAll(_gate);
            return false;
        }
    }

    // A discarded hash leaves no unclaimed retained buffer. A worker already
    // reading it disposes its result when the read completes.
    internal void Discard(string hash) {
        lock (_gate) {
            _discarded.Add(hash);
            // Once its _queued mark is gone, a worker that later dequeues this hash skips it.
            _queued.Remove(hash);
            _errors.Remove(hash);
            Stream discarded;
            if (_ready.TryGetValue(hash, out discarded)) {
                _ready.Remove(hash);
                _buffered -= Retained(discarded);
                discarded.Dispose();
            }
            Monitor.PulseAll(_gate);
        }
    }
    static long Retained(Stream stream) => stream.Length;
    void Run() {
        while (true) {
            string hash;
            lock (_gate) {
                // Wait while there is nothing to read or the budget is full; Dispose sets _stopped
                // and wakes every worker so it returns.
                while (!_stopped && (_queued.Count == 0 || Full))
                    Monitor.Wait(_gate);
                if (_stopped) return;
                Queue<string> source = _demand.Count > 0 ? _demand : _ahead;
                if (source.Count == 0) continue;
                hash = source.Dequeue();
                // Clearing the demand mark lets a later TryTake miss enqueue the hash again.
                _demanded.Remove(hash);
                // If the hash sat in both queues, only the first dequeue finds its _queued mark,
                // so the second copy is skipped; a discarded hash is skipped too.
                if (!_queued.Remove(hash) || _discarded.Contains(hash))
                    continue;
                _working.Add(hash);
            }
            // The read runs outside the lock, so other workers and TryTake can proceed meanwhile.
            Stream data = null;
            Exception error = null;
            try {
                data = _read(hash);
            } catch (Exception e) {
                if (data != null) data.Dispose();
                data = null;
                error = e;
            }
            lock (_gate) {
                _working.Remove(hash);
                // A result that arrives after Dispose or Discard has no claimer, so it is released
                // here.
                if (_stopped || _discarded.Contains(hash)) {
                    if (data != null) data.Dispose();
                } else if (error != null) {
                    _errors[hash] = error;
                } else {
                    _ready.Add(hash, data);
                    _buffered += Retained(data);
                    if (data.Length <= ScanLimit) {
                        MemoryStream memory = data as MemoryStream;
                        ArraySegment<byte> segment;
                        if (memory != null && memory.TryGetBuffer(out segment) &&
                            segment.Offset == 0) {
                            EnqueueReferences(segment.Array, (int)data.Length);
                        } else {
                            byte[] all = new byte[(int)data.Length];
                            int n = 0, k;
                            while (n < all.Length && (k = data.Read(all, n,
                                all.Length - n)) > 0)
                                n += k;
                            // Rewind so that the claimer reads the blob from its start.
                            data.Position = 0;
                            EnqueueReferences(all, n);
                        }
                    }
                }
                Monitor.PulseAll(_gate);
            }
        }
    }

    // A reference is a length byte of 64 followed by 64 lowercase hex digits.
    // References that follow a "|Tex2D|name" asset fallback are not queued.
    void EnqueueReferences(byte[] data, int length) {
        const int hashLength = 64;
        // The condition i + 64 < length keeps the length byte and all 64 digits inside the data.
        for (int i = 0; i + hashLength < length; i++) {
            if (data[i] != hashLength) continue;
            int j = 1;
            for (; j <= hashLength; j++) {
                byte c = data[i + j];
                if (!((c >= 48 && c <= 57) || (c >= 97 && c <= 102)))
                    break;
            }
            // j reaches 65 only when all 64 bytes were hex digits.
            if (j <= hashLength) continue;
            if (!IsAssetFallback(data, i)) {
                string hash = Encoding.ASCII.GetString(data, i + 1, hashLength);
                // Scanning never queues an already discovered reference again; only TryTake can
                // requeue one.
                if (_discovered.Add(hash) && _queued.Add(hash))
                    _ahead.Enqueue(hash);
            }
            // Skip past the matched digits; the loop's i++ then moves to the byte after the hash.
            i += hashLength;
        }
    }
    /// <summary>
    /// Walks back from the length byte over at most 63 letters, digits or underscores to a '|',
    /// then requires "|Tex2D" right before that '|'. For example, "|Tex2D|rock_01" followed by the
    /// length byte returns true.
    /// </summary>
    static bool IsAssetFallback(byte[] data, int prefix) {
        int start = prefix - 1;
        for (; start >= 0 && prefix - start < 64; start--) {
            byte c = data[start];
            if (c == '|') break;
            if (!((c >= 65 && c <= 90) || (c >= 97 && c <= 122) ||
                (c >= 48 && c <= 57) || c == '_')) return false;
        }
        const string suffix = "|Tex2D";
        // Fails when fewer than six bytes precede the '|' (start is -1 if the walk ran off the
        // front), or when the walk stopped on a non-'|' byte after 63 characters.
        if (start < suffix.Length || data[start] != '|') return false;
        for (int i = 0; i < suffix.Length; i++)
            if (data[start - suffix.Length + i] != suffix[i]) return false;
        return true;
    }
    public void Dispose() {
        lock (_gate) {
            _stopped = true;
            // Buffers still unclaimed are disposed here, while workers that are still reading
            // dispose their own results once they see _stopped.
            foreach (Stream value in _ready.Values) value.Dispose();
            _ready.Clear();
            _ahead.Clear();
            _demand.Clear();
            _queued.Clear();
            _errors.Clear();
            _buffered = 0;
            Monitor.PulseAll(_gate);
        }
    }
}
}
