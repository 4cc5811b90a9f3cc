// Stand-in for Unity.Collections: NativeArray<T>, here a view of elements of T over a managed byte array
// (so a texture's raw data or a readback's bytes are seen in place).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly byte[] _bytes;
        readonly int _offset, _length;

        internal NativeArray(byte[] bytes, int offset, int length) { _bytes = bytes; _offset = offset; _length = length; }

        internal Span<T> Span => _bytes == null ? Span<T>.Empty : MemoryMarshal.Cast<byte, T>(_bytes.AsSpan(_offset, _length * Unsafe.SizeOf<T>()));
        public int Length => _length;
        public T this[int index] { get => Span[index]; set => Span[index] = value; }
        public T[] ToArray() => Span.ToArray();
        public void Dispose() { }
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length) => src.Span.Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex, length));
    }
}
