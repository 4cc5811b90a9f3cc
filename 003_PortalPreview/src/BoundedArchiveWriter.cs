/*
 * Each payload, keyed by hash, is scheduled as a task that passes it to a write delegate. The
 * bookkeeping stays with callers of Enqueue, Drain, Dispose and the Full and Idle getters, not
 * with the tasks. Enqueue reaps finished tasks, waits on Task.WaitAny until the new payload fits,
 * and then records the job. Tasks touch only their own payload, the semaphore and the worker
 * counters, so no more than the semaphore's count of writes run at once even when more jobs are
 * queued. The first exception from any write is captured and rethrown from Drain once the
 * outstanding jobs finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
namespace PortalPreview {
// Bounded producer for background archive writes.
//
// Queued and running jobs are charged by their payload capacity and limited
// in number; Enqueue waits while either bound is reached. A payload larger
// than the whole capacity limit is written synchronously after draining.
internal sealed class BoundedArchiveWriter : IDisposable {
    internal const long DefaultCapacityLimit = 32L << 20;
    internal const int DefaultJobLimit = 8;
    internal const int DefaultWorkers = 4;
    readonly long _capacityLimit;
    readonly int _jobLimit;
    readonly List<Job> _jobs = new List<Job>();
    /// <summary>
    /// Holds every hash ever scheduled; a repeated Enqueue for the same hash disposes its payload
    /// and writes nothing.
    /// </summary>
    readonly HashSet<string> _scheduled = new HashSet<string>(
        StringComparer.Ordinal);
    readonly SemaphoreSlim _workers;
    long _retainedCapacity;
    ExceptionDispatchInfo _failure;
    bool _disposed;
    int _activeWorkers, _peakWorkers;
    internal int WrittenCount { get; private set; }
    internal long PeakRetainedCapacity { get; private set; }
    internal int PeakJobs { get; private set; }
    internal int PeakWorkers {
        get { return Volatile.Read(ref _peakWorkers); }
    }
    internal long RetainedCapacity { get { return _retainedCapacity; } }
    internal int PendingJobs { get { return _jobs.Count; } }
    /// <summary>
    /// Reports full at three quarters of the capacity limit, for example 24 MiB of the 32 MiB
    /// default, before Enqueue itself would block.
    /// </summary>
    internal bool Full {
        get {
            ReapCompleted();
            return _jobs.Count >= _jobLimit ||
                _retainedCapacity >= _capacityLimit * 3 / 4;
        }
    }
    internal bool Idle { get { ReapCompleted(); return _jobs.Count == 0; } }
    internal BoundedArchiveWriter(long capacityLimit = DefaultCapacityLimit,
        int jobLimit = DefaultJobLimit, int workers = DefaultWorkers) {
        if (capacityLimit <= 0 || jobLimit <= 0 || workers <= 0)
            throw new ArgumentOutOfRangeException();
        _capacityLimit = capacityLimit;
        _jobLimit = jobLimit;
        _workers = new SemaphoreSlim(workers, workers);
    }
    // Takes ownership of the payload: it is disposed once written, or at
    // once if it is not scheduled.
    internal void Enqueue(string hash, MemoryStream payload,
        Func<Stream, bool> write) {
        bool ownershipTransferred = false;
        try {
            if (_disposed) throw new ObjectDisposedException(
                nameof(BoundedArchiveWriter));
            ReapCompleted();
            // A failed job is rethrown once the outstanding jobs have drained.
            if (_failure != null) Drain();
            if (_scheduled.Contains(hash)) return;
            // Capacity, not Length, is charged, because the buffer's whole capacity stays
            // allocated until the payload is disposed.
            int capacity = payload.Capacity;
            if (capacity > _capacityLimit) {
                Drain();
                _scheduled.Add(hash);
                payload.Position = 0;
                // The finally block disposes this payload, since ownership was never transferred.
                if (write(payload)) WrittenCount++;
                return;
            }
            // For example, with 28 MiB retained under a 32 MiB limit, an 8 MiB payload waits for
            // completions.
            while (_retainedCapacity + capacity > _capacityLimit ||
                _jobs.Count >= _jobLimit) {
                WaitForAny();
                if (_failure != null) Drain();
            }
            _scheduled.Add(hash);
            var job = new Job { Payload = payload, Capacity = capacity };
            job.Task = Task.Run(delegate {
                // Caps concurrent writes at the worker count, even though up to the job limit of
                // tasks may exist.
                _workers.Wait();
                int active = Interlocked.Increment(ref _activeWorkers), peak;
                // The compare-exchange loop raises the peak only while active exceeds it, and
                // retries if another task changed the peak first.
                do { peak = Volatile.Read(ref _peakWorkers); }
                while (active > peak &&
                    Interlocked.CompareExchange(ref _peakWorkers, active, peak) !=
                    peak);
                try {
                    job.Payload.Position = 0;
                    return write(job.Payload);
                } finally {
                    job.Payload.Dispose();
                    job.Payload = null;
                    Interlocked.Decrement(ref _activeWorkers);
                    _workers.Release();
                }
            });
            // Set only after Task.Run has accepted the job; from here on, the task disposes the
            // payload.
            ownershipTransferred = true;
            _jobs.Add(job);
            _retainedCapacity += capacity;
            PeakRetainedCapacity = Math.Max(PeakRetainedCapacity,
                _retainedCapacity);
            PeakJobs = Math.Max(PeakJobs, _jobs.Count);
        } finally {
            if (!ownershipTransferred) payload.Dispose();
        }
    }
    void ReapCompleted() {
        // Iterates backwards so that RemoveAt does not skip the next job.
        for (int i = _jobs.Count - 1; i >= 0; i--) {
            Job job = _jobs[i];
            if (!job.Task.IsCompleted) continue;
            try { if (job.Task.GetAwaiter().GetResult()) WrittenCount++; }
            catch (Exception e) { if (_failure == null)
                _failure = ExceptionDispatchInfo.Capture(e); }
            _retainedCapacity -= job.Capacity;
            _jobs.RemoveAt(i);
        }
    }
    void WaitForAny() {
        var tasks = new Task[_jobs.Count];
        for (int i = 0; i < tasks.Length; i++) tasks[i] = _jobs[i].Task;
        Task.WaitAny(tasks);
        ReapCompleted();
    }
    internal void Drain() {
        while (_jobs.Count > 0) WaitForAny();
        if (_failure != null) _failure.Throw();
    }
    public void Dispose() {
        if (_disposed) return;
        // Even if Drain rethrows a failure, the writer is marked disposed and the semaphore is
        // disposed.
        try { Drain(); } finally { _disposed = true; _workers.Dispose(); }
    }
    sealed class Job {
        internal MemoryStream Payload;
        internal int Capacity;
        internal Task<bool> Task;
    }
}
}
