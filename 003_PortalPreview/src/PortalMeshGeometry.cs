/*
 * Returns a mesh's vertex positions. A readable mesh uses mesh.vertices; otherwise the GPU vertex
 * buffer that holds the position stream is copied back and decoded. Null is returned when
 * positions are not three Float32 values or when the buffer is missing or too short.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalPreview;

/// <summary>Reads vertex positions of a mesh, also when its CPU copy is not readable.</summary>
internal static class PortalMeshGeometry
{
    internal static Vector3[] Positions(Mesh mesh)
    {
        if (mesh.isReadable) return mesh.vertices;
        if (!mesh.HasVertexAttribute(VertexAttribute.Position) ||
            mesh.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
            mesh.GetVertexAttributeDimension(VertexAttribute.Position) != 3) return null;
        int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
        int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
        int stride = mesh.GetVertexBufferStride(stream);
        using GraphicsBuffer buffer = mesh.GetVertexBuffer(stream);
        if (buffer is null) return null;
        // checked makes an oversized count × stride throw OverflowException instead of allocating
        // a wrapped size.
        var raw = new byte[checked(buffer.count * buffer.stride)];
        buffer.GetData(raw);
        // The last vertex's 12 bytes must fit in the buffer. For example, 100 vertices with stride
        // 32 and offset 0 need 99 × 32 + 0 + 12 = 3,180 bytes or fewer.
        if ((long)(mesh.vertexCount - 1) * stride + offset + 12 > raw.Length) return null;
        var positions = new Vector3[mesh.vertexCount];
        for (int i = 0; i < positions.Length; i++)
        {
            // Position i starts stride bytes after position i − 1, at the attribute's offset
            // within the vertex.
            int p = i * stride + offset;
            positions[i] = new Vector3(System.BitConverter.ToSingle(raw, p),
                System.BitConverter.ToSingle(raw, p + 4), System.BitConverter.ToSingle(raw, p + 8));
        }
        return positions;
    }
}
