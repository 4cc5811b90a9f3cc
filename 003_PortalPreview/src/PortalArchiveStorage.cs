/*
 * Stores portal blobs as deflate files at caller-given paths, each addressed by a hex SHA-256 hash
 * of its uncompressed bytes. WriteVerified first asks IsValid whether the file already holds the
 * expected content. If not, it compresses into a uniquely named temporary file and hands that to
 * Publish, which swaps it over the target with retries. ReadVerified inflates a file into memory
 * and rejects it unless its hash matches. MaxBlobBytes is shared static state bounding every read,
 * write and PortalBlobStream, and failures surface as IOException subclasses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace PortalPreview
{
    /// <summary>
    /// Both identity exceptions derive from IOException, so any handler catching IOException also
    /// takes them.
    /// </summary>
    sealed class SnapshotIdentityException : IOException
    { internal SnapshotIdentityException() : base("Snapshot belongs to another endpoint or game revision.") { } }
    sealed class MissingGameTextureException : IOException
    { internal MissingGameTextureException(string key) : base("Required game texture is not loaded: " + key) { } }

    static class PortalArchiveSelection
    {
        // Newest complete publisher wins; the transaction version totally orders publications even when
        // coarse file-time metadata collides, and exact-ID beats the matching builtin endpoint.
        internal static bool Prefer(DateTime written, int version, bool exactId,
                                   DateTime bestWritten, int bestVersion, bool bestExactId)
        {
            // Write time decides first; a tie in time falls to version, e.g. equal times with
            // versions 3 against 2 prefer the candidate.
            if (written != bestWritten) return written > bestWritten;
            if (version != bestVersion) return version > bestVersion;
            // With time and version equal, the candidate wins only if it matches exactly and the
            // current best does not, so a full tie keeps the current best.
            return exactId && !bestExactId;
        }
    }

    /// <summary>
    /// Memory stream that refuses to grow past MaxBlobBytes: it checks the end offset a write would
    /// reach before copying, so an oversize blob fails with InvalidDataException instead of
    /// allocating.
    /// </summary>
    sealed class PortalBlobStream : MemoryStream
    {
        void CheckLength(long length)
        {
            if (length > PortalArchiveStorage.MaxBlobBytes)
                throw new InvalidDataException("Portal blob exceeds " + PortalArchiveStorage.MaxBlobDescription + ".");
        }
        public override void SetLength(long value) { CheckLength(value); base.SetLength(value); }
        /// <summary>
        /// The bound is on the end offset of the write, not on the bytes added, so overwriting
        /// inside the stream is checked the same way as appending.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { CheckLength(Position + count); base.Write(buffer, offset, count); }
        public override void WriteByte(byte value) { CheckLength(Position + 1); base.WriteByte(value); }
    }

    static class PortalArchiveStorage
    {
        internal const int DefaultMaxBlobBytes = 256 * 1024 * 1024;
        internal const int UnlimitedBlobBytes = 2147418055;
        /// <summary>
        /// Settable at run time; every bound check reads it afresh, so a change applies from the
        /// next read or write.
        /// </summary>
        internal static int MaxBlobBytes { get; set; } = DefaultMaxBlobBytes;
        internal const int PublishAttempts = 3;
        /// <summary>
        /// Whole megabytes by integer division, e.g. the default 268435456 bytes gives "256 MB".
        /// </summary>
        internal static string MaxBlobDescription => (MaxBlobBytes / 1024 / 1024) + " MB";

        /// <summary>
        /// Callers set Position to 0 before hashing, as ReadVerified does.
        /// </summary>
        internal static string Hash(System.IO.Stream stream) { return Sha256.HexOf(stream); }

        internal static MemoryStream ReadVerified(string path, string hash)
        {
            // Opening happens outside the try, so a missing file reaches the caller as the
            // CorruptPortalBlobException from OpenSource without being wrapped again.
            using (var source = OpenSource(path, hash))
            {
                var raw = new MemoryStream();
                // Deflate format errors, the size cap and read errors all become
                // CorruptPortalBlobException carrying the hash; the buffer is disposed on every
                // failure path because the caller never receives it.
                try
                {
                    // Inflation goes through CopyBounded, so a small compressed file cannot expand
                    // past MaxBlobBytes in memory.
                    using (var inflated = new DeflateStream(source, CompressionMode.Decompress)) CopyBounded(inflated, raw);
                    raw.Position = 0;
                    // The comparison is exact string equality, so the expected hash must be in the
                    // same hex form the Sha256 helper produces.
                    if (Hash(raw) != hash) throw new InvalidDataException("Portal blob checksum mismatch.");
                    raw.Position = 0;
                    return raw;
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException)
                { raw.Dispose(); throw new CorruptPortalBlobException(hash, ex); }
                catch { raw.Dispose(); throw; }
            }
        }

        // A published blob's open handle holds a shared READ lock; a safe Publish() cannot replace a locked
        // file. Distinguishing "absent/corrupt" (repairable, caller may recapture) from any other I/O
        // failure would keep the stale blob reachable through the index and unrepairable, so only the
        // missing-file family maps to the corruption signal that triggers the inline recapture heal.
        static FileStream OpenSource(string path, string hash)
        {
            try { return File.OpenRead(path); }
            catch (FileNotFoundException ex) { throw new CorruptPortalBlobException(hash, ex); }
            catch (DirectoryNotFoundException ex) { throw new CorruptPortalBlobException(hash, ex); }
        }

        /// <summary>
        /// Checks a blob without keeping it: inflates in 64 KB chunks into an incremental hash,
        /// returning false for a missing file, bad deflate data, any I/O error or more than
        /// MaxBlobBytes of output, and true only when the digest matches.
        /// </summary>
        internal static bool IsValid(string path, string hash)
        {
            FileStream source;
            try { source = OpenSource(path, hash); }
            catch (CorruptPortalBlobException) { return false; }
            try
            {
                using (source)
                using (var inflated = new DeflateStream(source, CompressionMode.Decompress))
                using (var hasher = new Sha256.Hasher())
                {
                    var buffer = new byte[64 * 1024]; long total = 0; int read;
                    while ((read = inflated.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        if (total > MaxBlobBytes) return false;
                        hasher.Append(buffer, 0, read);
                    }
                    return Sha256.Hex(hasher.Finish()) == hash;
                }
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
        }
        /// <summary>
        /// Returns false without writing when the file already holds valid content for the hash;
        /// otherwise writes and publishes, returning true.
        /// </summary>
        internal static bool WriteVerified(string path, string hash, System.IO.Stream data)
        {
            if (IsValid(path, hash)) return false;
            var directory = Path.GetDirectoryName(path);
            // Eight hex characters from a new GUID keep concurrent writers of one path on separate
            // temporary files, and FileMode.CreateNew fails rather than overwrite one that exists.
            var temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            Directory.CreateDirectory(directory);
            // The finally below deletes the temporary file left by any failure; after a successful
            // Publish it no longer exists.
            try
            {
                data.Position = 0;
                using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Data of 16 MB or more is kept uncompressed in deflate's stored framing, and
                    // smaller data is compressed at the fastest level; both give a stream
                    // DeflateStream reads back.
                    if (data.Length >= 16 * 1024 * 1024) WriteStoredDeflate(data, target);
                    else using (var deflate = new DeflateStream(target, CompressionLevel.Fastest)) CopyBounded(data, deflate);
                }
                Publish(temporary, path);
                return true;
            }
            finally
            { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Moves a finished temporary file onto path, using File.Replace when a file exists,
        /// retrying up to PublishAttempts times with pauses of 20 then 40 ms after IOException or
        /// UnauthorizedAccessException.
        /// </summary>
        internal static void Publish(string temporary, string path)
        {
            Exception last = null;
            for (int attempt = 0; attempt < PublishAttempts; attempt++)
            {
                if (attempt > 0) Thread.Sleep(20 * attempt);
                try
                {
                    if (File.Exists(path)) File.Replace(temporary, path, null);
                    else File.Move(temporary, path);
                    return;
                }
                catch (IOException ex) { last = ex; }
                catch (UnauthorizedAccessException ex) { last = ex; }
            }
            // Last resort after the retries: delete then move, which leaves a moment with no file
            // at path. If this also fails, ArchiveWriteException carries the last retry error, not
            // this one.
            try
            {
                if (File.Exists(path)) File.Delete(path);
                File.Move(temporary, path);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            { throw new ArchiveWriteException(path, last); }
        }
        /// <summary>
        /// Copies until the source ends, throwing InvalidDataException once the running total
        /// passes MaxBlobBytes; chunks written before that stay in the destination.
        /// </summary>
        static void CopyBounded(System.IO.Stream source, System.IO.Stream destination)
        {
            var buffer = new byte[64 * 1024]; long total = 0; int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                if (total > MaxBlobBytes)
                    throw new InvalidDataException("Portal blob exceeds " + MaxBlobDescription + ".");
                destination.Write(buffer, 0, read);
            }
        }
        // Deflate's legal stored representation: the data is written in uncompressed blocks.
        internal static void WriteStoredDeflate(System.IO.Stream source, System.IO.Stream destination)
        {
            // Only the bytes after the current position are written; WriteVerified sets Position
            // to 0 first.
            long remaining = source.Length - source.Position;
            if (remaining < 0 || remaining > MaxBlobBytes)
                throw new InvalidDataException("Portal blob exceeds " + MaxBlobDescription + ".");
            var block = new byte[65535];
            // Each block carries at most 65535 bytes, the most a 16-bit length holds, e.g. 100000
            // bytes become blocks of 65535 and 34465. Empty input still writes one final
            // zero-length block, since the do body runs once.
            do
            {
                int size = (int)Math.Min(block.Length, remaining);
                int offset = 0;
                while (offset < size)
                {
                    // A read may return fewer bytes than asked; the loop fills the whole block or
                    // throws if the source ends early.
                    int read = source.Read(block, offset, size - offset);
                    if (read == 0) throw new EndOfStreamException("Truncated portal blob.");
                    offset += read;
                }
                remaining -= size;
                // Header byte 1 marks the final block and 0 any other, with the block-type bits
                // zero for stored; then LEN little-endian and its one's complement, which
                // inflaters check against LEN.
                destination.WriteByte((byte)(remaining == 0 ? 1 : 0));
                destination.WriteByte((byte)size); destination.WriteByte((byte)(size >> 8));
                ushort complement = (ushort)~size;
                destination.WriteByte((byte)complement); destination.WriteByte((byte)(complement >> 8));
                destination.Write(block, 0, size);
            } while (remaining > 0);
        }
    }

    /// <summary>
    /// The message names only the file, not the full path, with the inner error's message appended.
    /// </summary>
    sealed class ArchiveWriteException : IOException
    {
        internal ArchiveWriteException(string path, Exception inner)
            : base(Path.GetFileName(path) + " could not be saved: " + (inner?.Message), inner) { }
    }

    sealed class CorruptPortalBlobException : IOException
    {
        /// <summary>
        /// The hash of the failing blob, so a handler can tell which content to recapture.
        /// </summary>
        internal string BlobHash { get; }
        internal CorruptPortalBlobException(string hash, Exception inner) : base("Portal blob is missing or corrupt: " + hash, inner) { BlobHash = hash; }
    }
}
