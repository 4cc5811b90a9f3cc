/*
 * Copies per-vertex attribute bytes from one interleaved vertex layout to another. Each field
 * gives a source offset, a destination offset and a length. Repack checks the whole layout first.
 * It returns the source array itself when strides and offsets already match; otherwise it fills a
 * new buffer, whose bytes not covered by any field stay zero.
 */
using System;
using System.IO;

namespace PortalPreview
{
    /// <summary>Converts mesh byte streams between source and runtime vertex strides using
    /// explicit attribute offsets, without retaining Unity mesh objects or bind poses.</summary>
    internal static class VertexBufferLayout
    {
        internal readonly struct Field
        {
            internal readonly int Source;
            internal readonly int Destination;
            internal readonly int Bytes;

            internal Field(int source, int destination, int bytes)
            {
                Source = source;
                Destination = destination;
                Bytes = bytes;
            }
        }

        internal static byte[] Repack(byte[] source, int vertices, int sourceStride,
                                             int targetStride, Field[] fields)
        {
            // Strides are capped at 1024 bytes, and the source length must equal vertices times
            // stride exactly. The long products keep these checks from overflowing int.
            if (vertices < 0 || sourceStride <= 0 || targetStride <= 0 || sourceStride > 1024
                || targetStride > 1024 || (long)vertices * sourceStride != source.Length
                || (long)vertices * targetStride > PortalArchiveStorage.MaxBlobBytes)
                throw new InvalidDataException("Invalid portal vertex stream layout.");
            bool unchanged = sourceStride == targetStride;
            foreach (var field in fields)
            {
                // Each field must fit inside one vertex on both sides; otherwise a copy would
                // spill into the next vertex.
                if (field.Bytes <= 0 || field.Source < 0 || field.Destination < 0 ||
                    field.Source + (long)field.Bytes > sourceStride ||
                    field.Destination + (long)field.Bytes > targetStride)
                    throw new InvalidDataException("Portal vertex attribute is outside its stream.");
                unchanged &= field.Source == field.Destination;
            }
            // Equal strides with every field at the same offset need no copy, so the caller gets
            // the same array back.
            if (unchanged) return source;
            var target = new byte[checked(vertices * targetStride)];
            // With stride 12 to 16 and field (0,0,12), vertex 2 copies bytes 24..35 to 32..43.
            for (int vertex = 0; vertex < vertices; vertex++)
                foreach (var field in fields)
                    Buffer.BlockCopy(source, vertex * sourceStride + field.Source,
                                     target, vertex * targetStride + field.Destination,
                                     field.Bytes);
            return target;
        }
    }
}
