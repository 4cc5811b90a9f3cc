/*
 * Computes SHA-256 hex digests of streams. It uses the Windows CNG functions in bcrypt.dll when a
 * one-time probe shows they work, and System.Security.Cryptography.SHA256 otherwise. The first
 * read of Native runs Probe under a lock; Probe opens the shared algorithm handle and checks it
 * against the standard "abc" test vector, and the result is cached for the process. Each Hasher
 * picks its backend when constructed, takes bytes through Append, returns the digest from Finish,
 * and releases its state in Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace PortalPreview
{
    /// <summary>Archive checksum using OS-native SHA-256 when available, with managed fallback.</summary>
    internal static class Sha256
    {
        /// <summary>
        /// Streams that are not memory buffers are read in 64 KiB chunks.
        /// </summary>
        private const int ChunkBytes = 64 * 1024;
        private static readonly object Gate = new object();
        /// <summary>
        /// Shared provider handle, opened by Probe and used by every native Hasher; it is zero
        /// whenever native hashing is off.
        /// </summary>
        private static IntPtr _algorithm;
        private static bool _probed;
        private static bool _native;
        /// <summary>
        /// When set, Native reports false without probing, so new Hashers use managed hashing even
        /// after a successful probe.
        /// </summary>
        internal static bool DisableNative;

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm, string algorithmId,
                                                              string implementation, uint flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm, uint flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptCreateHash(IntPtr algorithm, out IntPtr hash,
                                                   IntPtr hashObject, uint hashObjectBytes,
                                                   IntPtr secret, uint secretBytes, uint flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptHashData(IntPtr hash, IntPtr input, uint inputBytes, uint flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptFinishHash(IntPtr hash, byte[] output, uint outputBytes, uint flags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptDestroyHash(IntPtr hash);

        internal static bool Native
        {
            get
            {
                if (DisableNative) return false;
                lock (Gate)
                {
                    // The probe runs at most once, and a failed probe is not retried.
                    if (_probed) return _native;
                    _probed = true;
                    _native = Probe();
                    return _native;
                }
            }
        }

        internal static string HexOf(Stream stream)
        {
            using (var hasher = new Hasher())
            {
                // A MemoryStream with an exposed buffer is hashed in place from its current
                // position and then moved to its end, as if it had been read.
                if (stream is MemoryStream memory &&
                    memory.TryGetBuffer(out var segment))
                {
                    // The segment offset is added because the stream position counts from the
                    // start of its segment, not from the start of the array.
                    var offset = segment.Offset + (int)memory.Position;
                    var count = (int)(memory.Length - memory.Position);
                    hasher.Append(segment.Array, offset, count);
                    memory.Position = memory.Length;
                }
                else
                {
                    var buffer = new byte[ChunkBytes];
                    int read;
                    // A Read result of 0 marks the end; partial reads hash only the bytes
                    // returned.
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        hasher.Append(buffer, 0, read);
                }
                return Hex(hasher.Finish());
            }
        }

        /// <summary>
        /// Lower-case hex with no separators: 64 characters for a 32-byte digest.
        /// </summary>
        internal static string Hex(byte[] digest) =>
            BitConverter.ToString(digest).Replace("-", "").ToLowerInvariant();

        private static bool Probe()
        {
            // bcrypt.dll exists only on Windows NT, so other platforms never reach the native
            // calls.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try
            {
                // CNG returns 0 on success; on any other status the handle is cleared so Close has
                // nothing to release.
                if (BCryptOpenAlgorithmProvider(out _algorithm, "SHA256", null, 0) != 0)
                {
                    _algorithm = IntPtr.Zero;
                    return false;
                }
                // A throwaway hash object tests the provider end to end before any real data uses
                // it.
                if (BCryptCreateHash(_algorithm, out var probeHash,
                                     IntPtr.Zero, 0, IntPtr.Zero, 0, 0) != 0) return Close();
                try
                {
                    var abc = new byte[] { (byte)'a', (byte)'b', (byte)'c' };
                    var hash = new byte[32];
                    // The array is pinned so the garbage collector cannot move it while native
                    // code reads its address.
                    var pin = GCHandle.Alloc(abc, GCHandleType.Pinned);
                    try
                    {
                        if (BCryptHashData(probeHash, pin.AddrOfPinnedObject(),
                                           3, 0) != 0) return Close();
                    }
                    finally { pin.Free(); }
                    if (BCryptFinishHash(probeHash, hash, 32, 0) != 0) return Close();
                    // The known digest of "abc" confirms the native output; a mismatch closes the
                    // provider and makes the probe return false.
                    return Hex(hash) == "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"
                        || Close();
                }
                finally { BCryptDestroyHash(probeHash); }
            }
            catch (Exception)
            {
                // Any exception, such as a missing DLL or entry point, closes the handle and
                // selects managed hashing.
                return Close();
            }
        }

        /// <summary>
        /// Returns false so failure paths can exit with return Close().
        /// </summary>
        private static bool Close()
        {
            if (_algorithm != IntPtr.Zero)
            {
                BCryptCloseAlgorithmProvider(_algorithm, 0);
                _algorithm = IntPtr.Zero;
            }
            return false;
        }

        /// <summary>One-shot or incremental SHA-256 state. Dispose frees the native hash object.</summary>
        internal sealed class Hasher : IDisposable
        {
            private IntPtr _hash;
            private SHA256 _managed;

            internal Hasher()
            {
                // If the native hash object cannot be created, this Hasher falls back to managed
                // hashing.
                if (Native && BCryptCreateHash(_algorithm, out _hash, IntPtr.Zero, 0,
                                               IntPtr.Zero, 0, 0) == 0) return;
                _hash = IntPtr.Zero;
                _managed = SHA256.Create();
            }

            internal void Append(byte[] data, int offset, int count)
            {
                if (count <= 0) return;
                if (_managed != null)
                {
                    // TransformBlock writes its output back over the same input range, so the
                    // caller's bytes stay unchanged.
                    _managed.TransformBlock(data, offset, count, data, offset);
                    return;
                }
                var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    // The offset is added to the pinned address so only the requested range is
                    // hashed.
                    var result = BCryptHashData(_hash, pin.AddrOfPinnedObject() + offset,
                                                (uint)count, 0);
                    if (result != 0)
                        throw new CryptographicException("BCryptHashData failed: 0x" + result.ToString("X8"));
                }
                finally { pin.Free(); }
            }

            internal byte[] Finish()
            {
                if (_managed != null)
                {
                    // An empty final block completes the hash; Hash is only populated after this
                    // call.
                    _managed.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                    return _managed.Hash;
                }
                var hash = new byte[32];
                var result = BCryptFinishHash(_hash, hash, (uint)hash.Length, 0);
                if (result != 0)
                    throw new CryptographicException("BCryptFinishHash failed: 0x" + result.ToString("X8"));
                return hash;
            }

            /// <summary>
            /// Both fields are cleared, so a second Dispose releases nothing further.
            /// </summary>
            public void Dispose()
            {
                _managed?.Dispose();
                _managed = null;
                if (_hash != IntPtr.Zero)
                {
                    BCryptDestroyHash(_hash);
                    _hash = IntPtr.Zero;
                }
            }
        }
    }
}
